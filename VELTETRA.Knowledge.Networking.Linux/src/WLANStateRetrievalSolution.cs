/*
 * Collects the state of the first connected Wi-Fi interface on a Linux host by chaining shell
 * commands run through VirtualCli with sudo. Apply first asks the injected supported-network-types
 * solution whether WLAN exists, and throws if not. It then lists interfaces from `iw dev` and
 * picks the first one whose `iw dev <name> link` shows a connection. It fills WLANState from
 * nmcli, ip, resolvectl and ping output. Interface names flow from the listing into every later
 * command line, and missing or unmatched values come back as empty strings or false rather than
 * errors.
 */
using VELTETRA.Common;
using VELTETRA.Knowledge.Common;
using VELTETRA.Knowledge.Networking.Common;
using VELTETRA.Networking.Capabilities.DTOs;
using VELTETRA.Networking.State.DTOs;
using VELTETRA.Utils.Cli;
using VELTETRA.Utils.SoftwarePackages.AnswerProviders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VELTETRA.Knowledge.Networking.Linux;

public class WLANStateRetrievalSolution : ComplexStateRetrievalSolution<WLANState>, IWLANStateRetrievalSolution, IHaveApplicabilityScopeAndIdentifier
{
    private readonly VirtualCli                                      _virtualCli;
    private readonly IsPackageInstalledAnswerProvider                _isPackageInstalledAnswerProvider;
    private readonly ComplexStateRetrievalSolution<SupportedNetworkTypes> _supportedNetworkTypesRetrievalSolution;

    public override string ApplicabilityScope => "Linux";
    public override string SubjectIdentifier  => "wifi";

    public WLANStateRetrievalSolution(VirtualCli                     virtualCli,
                                      IsPackageInstalledAnswerProvider isPackageInstalledAnswerProvider,
                                      ComplexStateRetrievalSolution<SupportedNetworkTypes> supportedNetworkTypesRetrievalSolution)
    {
        _virtualCli                     = virtualCli;
        _isPackageInstalledAnswerProvider = isPackageInstalledAnswerProvider;

        _supportedNetworkTypesRetrievalSolution = supportedNetworkTypesRetrievalSolution;
    }

    /// <summary>
    /// Returns the second space-separated token of each trimmed "Interface" line, so "Interface
    /// wlan0" gives "wlan0". A failed command yields an empty list rather than an exception.
    /// </summary>
    private async Task<List<string>> GetWirelessInterfaceNames()
    {
        var interfaces = new List<string>();
        var command    = "iw dev";
        var result     = await _virtualCli.ExecuteCommand(command, "", useShell: true, requiresSudo: true);

        if (result.Status != OperationResultStatus.Success)
            return interfaces;

        var lines = result.StandardOutput.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

        foreach (var line in lines)
            if (line.Trim().StartsWith("Interface"))
            {
                var name = line.Trim().Split(' ')[1];

                // Only names made entirely of word characters, dots, @ and hyphens are kept,
                // because each name is interpolated unquoted into later shell commands.
                if (Regex.IsMatch(name, @"^[\w.@-]+$"))
                    interfaces.Add(name);
            }

        return interfaces;
    }

    /// <summary>
    /// Interfaces are probed in listing order. One whose link query fails, prints nothing or
    /// reports "Not connected" is skipped, and the first other one is returned with its parsed
    /// SSID. The method returns null when none qualifies.
    /// </summary>
    private async Task<WirelessInterface?> FindFirstConnectedInterface()
    {
        var interfaces = await GetWirelessInterfaceNames();

        foreach (var interfaceName in interfaces)
        {
            var command    = $"iw dev {interfaceName} link";
            var result     = await _virtualCli.ExecuteCommand(command, "", useShell: true, requiresSudo: true);

            if (result.Status != OperationResultStatus.Success || string.IsNullOrWhiteSpace(result.StandardOutput) || result.StandardOutput.Contains("Not connected"))
                continue;

            var ssid = ParseSSID(result.StandardOutput);

            return new WirelessInterface
            {
                Name        = interfaceName,
                IsConnected = true,
                SSID        = ssid
            };
        }

        return null;
    }

    /// <summary>
    /// Splitting at the first colon only keeps colons inside the network name, so "SSID: my:net"
    /// yields "my:net". Without an SSID line the result is empty.
    /// </summary>
    private string ParseSSID(string output)
    {
        var lines = output.Split('\n');

        foreach (var line in lines)
            if (line.Contains("SSID:"))
                return line.Split(':', 2)[1].Trim();

        return string.Empty;
    }

    /// <summary>
    /// This is judged from output text alone: it is true only when nmcli shows both a first IPv4
    /// address entry and DHCP4 option lines.
    /// </summary>
    private async Task<bool> IsDHCPEnabled(string interfaceName)
    {
        var command     = $"nmcli device show {interfaceName}";
        var result      = await _virtualCli.ExecuteCommand(command, "", useShell: true, requiresSudo: true);

        return result.StandardOutput.Contains("IP4.ADDRESS[1]:") && result.StandardOutput.Contains("DHCP4.OPTION");
    }

    /// <summary>
    /// The trailing space in "inet " keeps it from matching "inet6", so IPv4 wins when both are
    /// present and IPv6 is reported only for an IPv6-only interface. When neither appears, the
    /// result is an empty string.
    /// </summary>
    private async Task<string> GetIPVersion(string interfaceName)
    {
        var command = $"ip addr show {interfaceName}";
        var result  = await _virtualCli.ExecuteCommand(command, "", useShell: true, requiresSudo: true);

        return result.StandardOutput.Contains("inet ") ? "IPv4" : result.StandardOutput.Contains("inet6 ") ? "IPv6" : "";
    }

    private async Task<string> GetIPAddress(string interfaceName)
    {
        var command = $"ip addr show {interfaceName}";
        var result  = await _virtualCli.ExecuteCommand(command, "", useShell: true, requiresSudo: true);
        var match   = Regex.Match(result.StandardOutput, @"inet\s+(\d+\.\d+\.\d+\.\d+)");

        return match.Success ? match.Groups[1].Value : string.Empty;
    }

    private async Task<string> GetSubnetMask(string interfaceName)
    {
        var command = $"ip addr show {interfaceName}";
        var result  = await _virtualCli.ExecuteCommand(command, "", useShell: true, requiresSudo: true);
        var match   = Regex.Match(result.StandardOutput, @"inet\s+\d+\.\d+\.\d+\.\d+/(\d+)");

        if (!match.Success)
            return string.Empty;

        var mask     = int.Parse(match.Groups[1].Value);
        // A prefix of 0 is special-cased because C# masks a uint shift count to five bits, so
        // shifting by 32 would leave all ones. For /24, uint.MaxValue << 8 is 0xFFFFFF00 and
        // prints as 255.255.255.0.
        var maskBits = mask == 0 ? 0u : uint.MaxValue << (32 - mask);
        return $"{(maskBits >> 24) & 0xFF}.{(maskBits >> 16) & 0xFF}.{(maskBits >> 8) & 0xFF}.{maskBits & 0xFF}";
    }

    private async Task<string> GetGateway(string interfaceName)
    {
        var command = $"ip route show default dev {interfaceName}";
        var result  = await _virtualCli.ExecuteCommand(command, "", useShell: true, requiresSudo: true);
        var match   = Regex.Match(result.StandardOutput, @"default via (\d+\.\d+\.\d+\.\d+)");

        return match.Success ? match.Groups[1].Value : string.Empty;
    }

    private async Task<string> GetNameServer(string interfaceName)
    {
        var command     = "resolvectl status";
        var result      = await _virtualCli.ExecuteCommand(command, "", useShell: true, requiresSudo: true);

        if ( result.Status != OperationResultStatus.Success )
            return string.Empty;

        var lines       = result.StandardOutput.Split('\n');
        var sectionFound = false;

        // A line containing "Link" and "(<name>)" opens the interface's section, and within it the
        // first "Current DNS Server:" line with an IPv4 address is returned. A blank line ends the
        // section, so servers listed under other links are never used.
        foreach (var line in lines)
        {
            if (line.Contains("Link") && line.Contains($"({interfaceName})"))
                sectionFound = true;
            else if (sectionFound && line.Trim().StartsWith("Current DNS Server:"))
            {
                var match     = Regex.Match(line, @"Current DNS Server:\s*(\d+\.\d+\.\d+\.\d+)");

                if (match.Success)
                    return match.Groups[1].Value;
            }
            else if (sectionFound && string.IsNullOrWhiteSpace(line))
                break;
        }

        return string.Empty;
    }

    private async Task<bool> CheckGatewayAccess(string gateway)
    {
        if (string.IsNullOrEmpty(gateway))
            return false;

        // This sends one echo request with a one-second reply wait, and the command status alone
        // decides reachability.
        var command = $"ping -c 1 -W 1 {gateway}";
        var result  = await _virtualCli.ExecuteCommand(command, "", useShell: true, requiresSudo: true);

        return result.Status == OperationResultStatus.Success;
    }

    private async Task<bool> CheckInternetAccess()
    {
        var command = "ping -c 1 -W 1 8.8.8.8"; // Пинг к Google DNS
        var result  = await _virtualCli.ExecuteCommand(command, "", useShell: true, requiresSudo: true);

        return result.Status == OperationResultStatus.Success;
    }

    public override async Task<KnowledgeSolutionApplicationResult<WLANState>> Apply( string[] parameters, CancellationToken ct = default)
    {
        // The parameterless overload is used, so the dependency runs without workaround parameters
        // whatever this call received.
        var getSupportedNetworkTypesResult = await _supportedNetworkTypesRetrievalSolution.Apply(ct);

        if ( getSupportedNetworkTypesResult.Status != OperationResultStatus.Success )
            throw new Exception("Failed to retrieve supported network types.");

        if ( !getSupportedNetworkTypesResult.Result.IsWLANCapable )
            throw new NotSupportedException("WLAN isn't supported on this device.");

        var connectedInterface = await FindFirstConnectedInterface();
        // Connected means an interface passed the link check. When none did, the remaining fields
        // keep their defaults and the result is still Success.
        var wlanInfo           = new WLANState(connectedInterface != null);

        if ( wlanInfo.IsConnected )
            wlanInfo.SSID = connectedInterface!.SSID;

        if ( wlanInfo.IsConnected )
        {
            wlanInfo.IsDHCPAvailabe = await IsDHCPEnabled(connectedInterface!.Name);
            wlanInfo.IPVersion      = await GetIPVersion(connectedInterface.Name);
            wlanInfo.IPAddress      = await GetIPAddress(connectedInterface.Name);
            wlanInfo.Gateway        = await GetGateway(connectedInterface.Name);
            wlanInfo.NameServer     = await GetNameServer(connectedInterface.Name);
            wlanInfo.SubnetMask     = await GetSubnetMask(connectedInterface.Name);
            // This must follow GetGateway, since it pings the gateway address just stored; an
            // empty gateway makes it false without a ping.
            wlanInfo.GatewayLink    = await CheckGatewayAccess(wlanInfo.Gateway);
            wlanInfo.InternetAvailable = await CheckInternetAccess();
        }

        return new KnowledgeSolutionApplicationResult<WLANState>(OperationResultStatus.Success, wlanInfo);
    }

    public override Task<KnowledgeSolutionApplicationResult<WLANState>> Apply( string parameter, CancellationToken ct = default )
    {
        return Apply([parameter], ct);
    }

    public override Task<KnowledgeSolutionApplicationResult<WLANState>> Apply( CancellationToken ct = default )
    {
        return Apply(Array.Empty<string>(), ct);
    }

    private class WirelessInterface
    {
        public required string Name        { get; set; }
        public bool            IsConnected { get; set; }
        public required string SSID        { get; set; }
    }
}
