namespace ObraRa.Core.Licensing;

// SKELETON: to be written.
public sealed record LicenseState(string Key, string Status, string Plan, string Email, double CheckedAt)
{
    public string Label => Status;
    public bool IsActive => Status == "active";
}

public sealed class LicenseException(string message) : Exception(message);

public static class LicenseService
{
    public static string File => Path.Combine(AppPaths.Support, "license.json");
    public static TimeSpan CheckEvery => TimeSpan.FromDays(1);
    public static LicenseState Load() => throw new NotImplementedException();
    public static Task<LicenseState> Activate(string key) => throw new NotImplementedException();
    public static Task<LicenseState> Validate(LicenseState state) => throw new NotImplementedException();
    public static Task<LicenseState> Deactivate(LicenseState state) => throw new NotImplementedException();
}
