/*
 * Builds an ExtendedPlatformInfo by taking the basic platform record from the injected resolver
 * and adding the name, version and architecture the operating system reports about itself, plus
 * the package manager name. On Linux it works down a fixed list of sources, from /etc/os-release
 * through lsb_release and distribution-specific release files to plain uname, and stops at the
 * first one present. macOS asks sw_vers, Windows reads the OSVersion helper, and architecture on
 * Linux and macOS comes from uname -m. The package manager is looked up last, for every system,
 * through the shared package manager provider.
 */
using VELTETRA.Meta;
using VELTETRA.Utils.Cli;
using VELTETRA.Utils.Platform.DataObjects;
using VELTETRA.Utils.FileSystem.AnswerProviders;
using VELTETRA.Utils.OperatingSystems.Windows;
using VELTETRA.Utils.SoftwarePackages.AnswerProviders;
using DotNetEnv;
using DotNetEnv.Extensions;
using CliWrap;

namespace VELTETRA.Utils.Platform.Resolvers;

/// <summary>
/// Nothing is cached here: each resolve call reruns every file probe and command.
/// </summary>
public class ExtendedPlatformInfoResolver : IArtifactResolver<ExtendedPlatformInfo>
{
    /// <summary>
    /// Supplies the operating system and GUI flag that the extended record starts from; its OS
    /// value picks which branch below runs.
    /// </summary>
    private IArtifactResolver<PlatformInfo> _platformInfoArtifactResolver;

    /// <summary>
    /// Answers whether a given path exists; used to choose among the Linux release files.
    /// </summary>
    private DoesFileExistAnswerProvider _doesFileExistAnswerProvider;

    private PlatformPackageManagerNameAnswerProvider _platformPackageManagerNameAnswerProvider;
    /// <summary>
    /// Runs the external commands (type, lsb_release, cat, uname, sw_vers) whose standard output
    /// fills the attributes.
    /// </summary>
    private readonly VirtualCli _virtualCli;

    public ExtendedPlatformInfoResolver(IArtifactResolver<PlatformInfo> platformInfoArtifactResolver, DoesFileExistAnswerProvider doesFileExistAnswerProvider, PlatformPackageManagerNameAnswerProvider platformPackageManagerNameAnswerProvider, VirtualCli virtualCli)
    {
        _platformInfoArtifactResolver = platformInfoArtifactResolver;
        _doesFileExistAnswerProvider = doesFileExistAnswerProvider;
        _platformPackageManagerNameAnswerProvider = platformPackageManagerNameAnswerProvider;
        _virtualCli = virtualCli;
    }

    /// <summary>
    /// All four ResolveAsync overloads end in the same call, so parameters and the token do not
    /// change what is gathered.
    /// </summary>
    public Task<ExtendedPlatformInfo> ResolveAsync()
    {
        return AcquirePlatformExtendedInfo();
    }

    public Task<ExtendedPlatformInfo> ResolveAsync(CancellationToken ct)
    {
        return AcquirePlatformExtendedInfo();
    }

    public Task<ExtendedPlatformInfo> ResolveAsync(string[]? parameters, CancellationToken ct = default)
    {
        return AcquirePlatformExtendedInfo();
    }

    public Task<ExtendedPlatformInfo> ResolveAsync(string parameter, CancellationToken ct = default)
    {
        return AcquirePlatformExtendedInfo();
    }

    /// <summary>
    /// On an OS outside Linux, macOS and Windows no branch runs, so the name, version and
    /// architecture keep whatever ExtendedPlatformInfo starts with.
    /// </summary>
    private async Task<ExtendedPlatformInfo> AcquirePlatformExtendedInfo()
    {
        var platformInfo = await _platformInfoArtifactResolver.ResolveAsync();

        // The new record wraps the basic PlatformInfo, and the extended attributes are filled in
        // on top of it.
        var result = new ExtendedPlatformInfo(platformInfo);
        if (platformInfo.OperatingSystem == OS.Linux)
        {
            string osRelease = "/etc/os-release";
            string lsbReleaseFile = "/etc/lsb-release";
            string debianVersion = "/etc/debian_version";
            string suSeRelease = "/etc/SuSe-release";
            string redhatRelease = "/etc/redhat-release";
            
            // /etc/os-release is checked first; when it exists, no other Linux source is
            // consulted.
            if(await _doesFileExistAnswerProvider.IsTrueAsync(osRelease))
            {
                // DotNetEnv parses the file as KEY=VALUE lines, and NoEnvVars keeps the pairs out
                // of the process environment; a missing key gives null through GetValueOrDefault.
                var osReleaseValues = Env.NoEnvVars().Load(osRelease).ToDotEnvDictionary();
                result.ExtendedAttributes.OperatingSystemSelfIdentifiedName = osReleaseValues.GetValueOrDefault("NAME");
                result.ExtendedAttributes.OperatingSystemSelfIdentifiedVersion = osReleaseValues.GetValueOrDefault("VERSION_ID");
                result.ExtendedAttributes.OperatingSystemSelfIdentifiedArchitecture = await GetArchViewUname();
            }
            else
            {
                // type prints a line only when the shell can locate lsb_release, so non-empty
                // output is taken to mean the command is available.
                var lsbReleaseResult = await _virtualCli.ExecuteCommand("type", "lsb_release", false, false);
                if (!string.IsNullOrEmpty(lsbReleaseResult.StandardOutput))
                {
                    // -si prints only the distributor id and -sr only the release, in short form
                    // without labels.
                    result.ExtendedAttributes.OperatingSystemSelfIdentifiedName = (await _virtualCli.ExecuteCommand("lsb_release", "-si", false, false)).StandardOutput;
                    result.ExtendedAttributes.OperatingSystemSelfIdentifiedVersion = (await _virtualCli.ExecuteCommand("lsb_release", "-sr", false, false)).StandardOutput;
                    result.ExtendedAttributes.OperatingSystemSelfIdentifiedArchitecture = await GetArchViewUname();
                }
                else if (await _doesFileExistAnswerProvider.IsTrueAsync(lsbReleaseFile))
                {
                    // Same dotenv parsing as for os-release, but with the keys DISTRIB_ID and
                    // DISTRIB_RELEASE.
                    var lsbReleaseValues = Env.NoEnvVars().Load(lsbReleaseFile).ToDotEnvDictionary();
                    result.ExtendedAttributes.OperatingSystemSelfIdentifiedName = lsbReleaseValues.GetValueOrDefault("DISTRIB_ID");
                    result.ExtendedAttributes.OperatingSystemSelfIdentifiedVersion = lsbReleaseValues.GetValueOrDefault("DISTRIB_RELEASE");
                    result.ExtendedAttributes.OperatingSystemSelfIdentifiedArchitecture = await GetArchViewUname();
                }
                else if (await _doesFileExistAnswerProvider.IsTrueAsync(debianVersion))
                {
                    // For these release files the name is a fixed label and the version is the raw
                    // file content read with cat.
                    result.ExtendedAttributes.OperatingSystemSelfIdentifiedName = "Debian";
                    result.ExtendedAttributes.OperatingSystemSelfIdentifiedVersion = (await _virtualCli.ExecuteCommand("cat", debianVersion, false, false)).StandardOutput;
                    result.ExtendedAttributes.OperatingSystemSelfIdentifiedArchitecture = await GetArchViewUname();
                }
                else if (await _doesFileExistAnswerProvider.IsTrueAsync(suSeRelease))
                {
                    result.ExtendedAttributes.OperatingSystemSelfIdentifiedName = "SuSe";
                    result.ExtendedAttributes.OperatingSystemSelfIdentifiedVersion = (await _virtualCli.ExecuteCommand("cat", suSeRelease, false, false)).StandardOutput;
                    result.ExtendedAttributes.OperatingSystemSelfIdentifiedArchitecture = await GetArchViewUname();
                }
                else if (await _doesFileExistAnswerProvider.IsTrueAsync(redhatRelease))
                {
                    result.ExtendedAttributes.OperatingSystemSelfIdentifiedName = "RedHat";
                    result.ExtendedAttributes.OperatingSystemSelfIdentifiedVersion = (await _virtualCli.ExecuteCommand("cat", redhatRelease, false, false)).StandardOutput;
                    result.ExtendedAttributes.OperatingSystemSelfIdentifiedArchitecture = await GetArchViewUname();
                }
                else
                {
                    // Last resort when no release source exists: the kernel name (uname -s) and
                    // kernel release (uname -r) stand in for the distribution name and version.
                    result.ExtendedAttributes.OperatingSystemSelfIdentifiedName = (await _virtualCli.ExecuteCommand("uname", "-s", false, false)).StandardOutput;
                    result.ExtendedAttributes.OperatingSystemSelfIdentifiedVersion = (await _virtualCli.ExecuteCommand("uname", "-r", false, false)).StandardOutput;
                    result.ExtendedAttributes.OperatingSystemSelfIdentifiedArchitecture = await GetArchViewUname();
                }
            }
        }
        else if(platformInfo.OperatingSystem == OS.macOS)
        {
            // sw_vers output is trimmed, so a trailing newline is dropped; a null output stays
            // null through the ?. operator.
            result.ExtendedAttributes.OperatingSystemSelfIdentifiedName = (await _virtualCli.ExecuteCommand("sw_vers", "-productName", false, false)).StandardOutput?.Trim();
            result.ExtendedAttributes.OperatingSystemSelfIdentifiedVersion = (await _virtualCli.ExecuteCommand("sw_vers", "-productVersion", false, false)).StandardOutput?.Trim();
            result.ExtendedAttributes.OperatingSystemSelfIdentifiedArchitecture = await GetArchViewUname();
        }
        else if(platformInfo.OperatingSystem == OS.Windows)
        {
            // No command is run for Windows, and architecture is reduced to two labels: "x64" for
            // a 64-bit OS and "x86" otherwise.
            result.ExtendedAttributes.OperatingSystemSelfIdentifiedName = OSVersion.GetOperatingSystem();
            result.ExtendedAttributes.OperatingSystemSelfIdentifiedVersion = OSVersion.BuildNumber.ToString();
            result.ExtendedAttributes.OperatingSystemSelfIdentifiedArchitecture = OSVersion.Is64BitOperatingSystem ? "x64" : "x86";
        }

        // Runs for every OS, including one matched by no branch above; the provider returns an
        // empty string when it finds no manager.
        result.ExtendedAttributes.PackageManager = await _platformPackageManagerNameAnswerProvider.AnswerAsync();
            
        return result;
    }

    /// <summary>
    /// Machine hardware name as printed by uname -m, for example x86_64 or arm64; shared by all
    /// Linux and macOS branches.
    /// </summary>
    private async Task<string?> GetArchViewUname()
    {
        return (await _virtualCli.ExecuteCommand("uname", "-m", false, false)).StandardOutput;
    }
}
