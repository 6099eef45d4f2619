/*
 * Static wrappers over Environment that report the OS version string, the build number and whether
 * the OS is 64-bit.
 */
namespace VELTETRA.Utils.OperatingSystems.Windows;

public static class OSVersion
{
    public static int BuildNumber => Environment.OSVersion.Version.Build;

    public static bool Is64BitOperatingSystem => Environment.Is64BitOperatingSystem;

    public static string GetOperatingSystem() => Environment.OSVersion.VersionString;
}
