using Microsoft.Win32;

namespace ObraRa.App.Platform;

/// <summary>Starting ObraRa with the computer, through the current user's Run key; Windows only.</summary>
public static class LoginItem
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "ObraRa";

    public static bool IsEnabled
    {
        get
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only a string value counts; a value of another type under the same name reads as
            // off.
            return key?.GetValue(Name) is string;
        }
    }

    public static void Set(bool enabled)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Starting with the computer can be set on Windows only.");
        }
        // Opens the Run key, creating it if it does not exist.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
        {
            // Quoted so a path with spaces stays one command; it stores the path of the executable
            // running now.
            key.SetValue(Name, $"\"{Environment.ProcessPath}\"");
        }
        else
        {
            // false: removing a value that is already gone is not an error.
            key.DeleteValue(Name, false);
        }
    }
}
