/*
 * Works out the name of the package manager on the current system;
 * IsPackageInstalledAnswerProvider switches on this name. It reads the OS from the platform
 * resolver, probes candidate commands in a fixed order and returns the first that responds.
 * Windows falls back to checking PowerShell for an Install-Package command. When nothing is found,
 * including on an undefined OS, the result is an empty string.
 */
using VELTETRA.Meta;
using Newtonsoft.Json;
using VELTETRA.Utils.Cli;
using VELTETRA.Utils.Platform.DataObjects;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using CliWrap;
namespace VELTETRA.Utils.SoftwarePackages.AnswerProviders;

public class PlatformPackageManagerNameAnswerProvider(IArtifactResolver<PlatformInfo> platformInfoResolver, VirtualCli virtualCli) : IStringAnswerProvider
{
    private readonly IArtifactResolver<PlatformInfo> _platformInfoResolver = platformInfoResolver;
    private readonly VirtualCli _virtualCli = virtualCli;

    public async Task<string> AnswerAsync()
    {
        string result = string.Empty;

        var platformInfo = await _platformInfoResolver.ResolveAsync();
        // An OS outside these three cases keeps the empty result.
        switch (platformInfo.OperatingSystem)
        {
            case OS.Linux:
                result = await GetLinuxPackageManager();
                break;
            case OS.Windows:
                result = await GetWindowsPackageManager();
                break;
            case OS.macOS:
                result = await GetMacOSPackageManager();
                break;
        }
        return result;
    }

    private async Task<string> GetMacOSPackageManager()
    {
        var macOSManagerCommands = new List<string>() { "brew", "port" };
        foreach (var possibleMacOSManager in macOSManagerCommands)
        {
            // command -v prints something only when the command can be found, so non-empty output
            // marks it present; brew is tried before port.
            var result = await _virtualCli.ExecuteCommand("command", "-v "+possibleMacOSManager, true, false);
            if (!string.IsNullOrEmpty(result.StandardOutput))
            {
                return possibleMacOSManager;
            }
        }
        return string.Empty;
    }

    private async Task<string> GetLinuxPackageManager()
    {
        // The order sets priority: on a system that has both apt and dnf, apt is returned.
        var linuxManagerCommands = new List<string>() { "apt", "apk", "dnf", "yum", "zypper", "pacman", "nix-env", "guix", "emerge", "portsnap" };//portsnap - https://www.unix.com/man-page/freebsd/8/portsnap
        foreach (var possibleLinuxManager in linuxManagerCommands)
        {
            var result = await _virtualCli.ExecuteCommand("command", "-v " + possibleLinuxManager, true, false);
            if (!string.IsNullOrEmpty(result.StandardOutput))
            {
                return possibleLinuxManager;
            }
        }

        return string.Empty;
    }

    private async Task<string> GetWindowsPackageManager()
    {
        var windowsManagerCommands = new List<string>() { "choco" };
        foreach (var possibleWindowsManager in windowsManagerCommands)
        {
            // choco is recognized by any output at all from choco -v.
            var result = await _virtualCli.ExecuteCommand(possibleWindowsManager, "-v", false, false);
            if (!string.IsNullOrEmpty(result.StandardOutput))
            {
                return possibleWindowsManager;
            }
        }

        // With SilentlyContinue, Get-Command returns nothing for a missing command, and the [bool]
        // cast turns that into False and a found command into True.
        var checkIfPowershellContainsPackageManagerPackageScript = @"[bool](Get-Command -Name Install-Package -ErrorAction SilentlyContinue)";
        var checkIfPowershellContainsPackageManagerPackageOptions = "-Command \"" + checkIfPowershellContainsPackageManagerPackageScript + "\"";
        var checkIfPowershellContainsPackageManagerPackageResult = await _virtualCli.ExecuteCommand("powershell", checkIfPowershellContainsPackageManagerPackageOptions);

        // bool.Parse reads the printed True or False; output it cannot read as a Boolean makes it
        // throw FormatException, and null makes it throw ArgumentNullException.
        if (bool.Parse(checkIfPowershellContainsPackageManagerPackageResult.StandardOutput))
        {
            return "Install-Package";
        }

        return String.Empty;
    }

    public async Task<string?> AnswerAsync(CancellationToken ct = default)
    {
        return await AnswerAsync();
    }

    /// <summary>
    /// Parameters are not supported: a non-empty array or string throws NotImplementedException,
    /// while null or empty falls through to the plain answer.
    /// </summary>
    public async Task<string?> AnswerAsync(string[]? parameters = null, CancellationToken ct = default)
    {
        if (parameters is { Length: > 0 })
        {
            throw new NotImplementedException("Platform package manager provider doesn't accept parameters.");                
        }
        return await AnswerAsync(ct);
    }

    public async Task<string?> AnswerAsync(string? parameter = null, CancellationToken ct = default)
    {
        if (!string.IsNullOrEmpty(parameter))
        {
            throw new NotImplementedException("Platform package manager provider doesn't accept parameters.");
        }
        return await AnswerAsync(ct);
    }
}
