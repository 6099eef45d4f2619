/*
 * Holds the operating system and whether a GUI is present, both fixed at construction, and maps
 * System.PlatformID values to the OS enum.
 */
namespace VELTETRA.Utils.Platform.DataObjects;

public class PlatformInfo
{
    public PlatformInfo(OS operatingSystem, bool hasGUI)
    {
        HasGUI = hasGUI;
        OperatingSystem = operatingSystem;
    }

    public bool HasGUI { get; }
    public OS OperatingSystem { get; }

    public static OS MapBCLPlatformID(System.PlatformID platformId)
    {
        if (platformId == System.PlatformID.Win32NT || platformId == System.PlatformID.Win32S || platformId == System.PlatformID.Win32Windows || platformId == System.PlatformID.WinCE)
            return OS.Windows;

        if(platformId == System.PlatformID.MacOSX)
            return OS.macOS;

        if(platformId == System.PlatformID.Unix)
        {
            // On .NET, macOS often reports PlatformID.Unix, so the running process is asked
            // directly; this tests the current machine, not the argument.
            if(System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                return OS.macOS;
            else
                return OS.Linux;
        }
            
        // Values such as Xbox or Other map to Undefined.
        return OS.Undefined;
    }
}
