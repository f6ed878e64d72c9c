namespace ObraRa.Core.Licensing;

/// <summary>What the license server last said about this computer's key; CheckedAt is Unix ms.</summary>
public sealed record LicenseState(string Key, string Status, string Plan, string Email, double CheckedAt)
{
    /// <summary>No key on this computer: the free version.</summary>
    public static LicenseState Free { get; } = new("", "", "", "", 0);

    public bool IsActive => Status == "active";

    public string Label => Status switch
    {
        "active" => Plan.Length > 0 ? $"Active ({Plan})" : "Active",
        "" => "Free version",
        "inactive" => "Not active",
        _ => $"Not active ({Status})",
    };
}

/// <summary>A license call that came to no verdict; the message is shown to the user as it is.</summary>
public sealed class LicenseException(string message) : Exception(message);
