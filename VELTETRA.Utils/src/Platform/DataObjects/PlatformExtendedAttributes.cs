namespace VELTETRA.Utils.Platform.DataObjects;

/// <summary>
/// Every property is nullable, and all of them stay null when built through
/// ExtendedPlatformInfo(PlatformInfo).
/// </summary>
public class PlatformExtendedAttributes
{
    /// <summary>
    /// The name that the OS identifies itself as. For example, on a Debian Linux system,
    /// it would be "Debian GNU/Linux".
    /// </summary>
    public string? OperatingSystemSelfIdentifiedName { get; set; }
    /// <summary>
    /// The version that the OS identifies itself as. For example, on a Debian Linux system,
    /// it would be "10 (buster)".
    /// </summary>
    public string? OperatingSystemSelfIdentifiedVersion { get; set; }
    /// <summary>
    /// The architecture that the OS identifies itself as. For example, on a Debian Linux system,
    /// it would be "x86_64".
    /// </summary>
    /// <remarks>Not currently used.</remarks>
    public string? OperatingSystemSelfIdentifiedArchitecture { get; set; }
    /// <summary>
    /// The cli utility name of the package manager available on the system. For example,
    /// on a Debian Linux system, it would be "apt-get", on Windows it would be "winget".
    /// </summary>
    public string? PackageManager { get; set; }
}
