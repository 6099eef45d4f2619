/*
 * Reports whether the Linux host can use WLAN and Ethernet by running shell commands through
 * VirtualCli and reading their text output. Apply decides the WLAN route first. With the iw
 * package present it parses `iw dev`. Without it, it either fails or, when the caller passes
 * allowWorkarounds, reads /proc/net/wireless. Ethernet is always judged from `nmcli device
 * status`, and a failed command status in any check throws rather than returning false.
 */
using VELTETRA.Common;
using VELTETRA.Knowledge.Common;
using VELTETRA.Logging;
using VELTETRA.Logging.Operations;
using VELTETRA.Networking.Capabilities.DTOs;
using VELTETRA.Utils.Cli;
using VELTETRA.Utils.SoftwarePackages.AnswerProviders;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VELTETRA.Knowledge.Networking.Linux;

public class SupportedNetworkTypesRetrievalSolution : ComplexStateRetrievalSolution<SupportedNetworkTypes>, IHaveApplicabilityScopeAndIdentifier
{
    private readonly VirtualCli                    _virtualCli;
    private readonly IsPackageInstalledAnswerProvider _isPackageInstalledAnswerProvider;

    public override string ApplicabilityScope => "Linux, iw";
    public override string SubjectIdentifier  => "wifi, ethernet";

    public SupportedNetworkTypesRetrievalSolution(VirtualCli                    virtualCli,
                                                  IsPackageInstalledAnswerProvider isPackageInstalledAnswerProvider)
    {
        _virtualCli                    = virtualCli;
        _isPackageInstalledAnswerProvider = isPackageInstalledAnswerProvider;
    }

    public override async Task<KnowledgeSolutionApplicationResult<SupportedNetworkTypes>> Apply( string[] parameters, CancellationToken ct = default )
    {
        using var scope                 = OperationContext.BeginScope("NetworkCapabilityDetection");
        // This is matched as an exact array element, so only the literal "allowWorkarounds"
        // enables the fallback, and the no-argument overload passes none.
        var       allowWorkarounds      = parameters.Contains("allowWorkarounds");
        var       isIwInstalled         = await _isPackageInstalledAnswerProvider.IsTrueAsync("iw", ct);

        // A missing iw without permission to work around is a prerequisite error. With iw
        // installed, the iw path is used whether or not workarounds are allowed.
        if (!isIwInstalled && !allowWorkarounds)
            throw new PrerequisitesNotSatisfiedException("iw tool isn't installed, can't use it to check WLAN presence.");

        bool isWLANCapable;

        if ( !isIwInstalled && allowWorkarounds )
            isWLANCapable = await CheckWirelessCapabilitiesViaProcNet(ct);
        else
            isWLANCapable = await CheckWirelessCapabilities(ct);

        // Either WLAN check throws on command failure before this runs, so no partial result with
        // only one capability is ever returned.
        var isEthernetCapable = await CheckEthernetCapabilities(ct);
        var result = new SupportedNetworkTypes {
            IsWLANCapable     = isWLANCapable,
            IsEthernetCapable = isEthernetCapable
        };

        return new KnowledgeSolutionApplicationResult<SupportedNetworkTypes>(OperationResultStatus.Success, result);
    }

    private async Task<bool> CheckWirelessCapabilitiesDotNet(CancellationToken ct)
    {
        return await Task.FromResult(System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Any(i => i.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && i.OperationalStatus == OperationalStatus.Up));
    }

    /// <summary>
    /// Counts the host as WLAN-capable if /proc/net/wireless lists at least one interface row.
    /// Lines starting with the "Inter-|" header marker are skipped, and the first remaining line
    /// with a colon, such as "wlan0: ...", returns true.
    /// </summary>
    private async Task<bool> CheckWirelessCapabilitiesViaProcNet(CancellationToken ct)
    {
        var command         = "cat /proc/net/wireless";
        var operationResult = await _virtualCli.ExecuteCommand(command, "", useShell: true, requiresSudo: true);

        if (operationResult.Status != OperationResultStatus.Success)
            throw new Exception("Failed to execute 'cat /proc/net/wireless' command.");

        var lines = operationResult.StandardOutput.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

        foreach (var line in lines)
            if (!line.Trim().StartsWith("Inter-|") && !line.Trim().StartsWith(" face") && line.Contains(":"))
                return true;

        return false;
    }

    /// <summary>
    /// Any trimmed line starting with "Interface" in `iw dev` output means a wireless interface
    /// exists. Blank output returns false, while a failed command throws.
    /// </summary>
    private async Task<bool> CheckWirelessCapabilities(CancellationToken ct)
    {
        var  command         = "iw dev";
        var  operationResult = await _virtualCli.ExecuteCommand(command, "", useShell: true, requiresSudo: true);

        if ( operationResult.Status == OperationResultStatus.Success )
        {
            var output = operationResult.StandardOutput;

            if ( !string.IsNullOrWhiteSpace(output) )
            {
                var lines = output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                foreach ( var line in lines )
                    if ( line.Trim().StartsWith("Interface") )
                        return true;
            }
        }
        else
        {
            throw new Exception("Failed to execute 'iw dev' command.");
        }

        return false;
    }

    private async Task<bool> CheckEthernetCapabilities(CancellationToken ct)
    {
        var command         = "nmcli device status";
        var operationResult = await _virtualCli.ExecuteCommand(command, "", useShell: true, requiresSudo: true);

        if (operationResult.Status != OperationResultStatus.Success)
            throw new Exception("Failed to execute 'nmcli device status' command.");

        var lines = operationResult.StandardOutput.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        
        foreach (var line in lines)
        {
            // nmcli lists DEVICE TYPE STATE CONNECTION columns, so the second whitespace-separated
            // column is the type. For "eth0 ethernet connected Wired", columns[1] is "ethernet"
            // and the result is true, while the header row yields "TYPE" and is passed over.
            var columns = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (columns.Length > 1 && columns[1] == "ethernet")
                return true;
        }

        return false;
    }

    /// <summary>
    /// Wraps the single parameter in an array so a caller can pass "allowWorkarounds" alone.
    /// </summary>
    public override Task<KnowledgeSolutionApplicationResult<SupportedNetworkTypes>> Apply( string parameter, CancellationToken ct = default )
    {
        return Apply([parameter], ct);
    }

    public override Task<KnowledgeSolutionApplicationResult<SupportedNetworkTypes>> Apply( CancellationToken ct = default )
    {
        return Apply(Array.Empty<string>(), ct);
    }

    private class NetworkInterface
    {
        public required string Name { get; set; }
    }
}
