/*
 * Builds the macOS Wi-Fi connection state by chaining command-line tools. It first confirms Wi-Fi
 * support through the injected network-types solution, finds the Wi-Fi device from networksetup,
 * and treats the link as up only when ifconfig reports status: active. When connected, it reads
 * SSID, address, mask, DHCP, IP version, gateway and the first name server from separate commands,
 * then pings the gateway and a fixed public address. Most helpers return an empty string or false
 * when a command fails, so a partly failing probe still yields a Success result with blank fields.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using VELTETRA.Common;
using VELTETRA.Knowledge.Common;
using VELTETRA.Knowledge.Networking.Common;
using VELTETRA.Logging.Operations;
using VELTETRA.Networking.Capabilities.DTOs;
using VELTETRA.Networking.State.DTOs;
using VELTETRA.Utils.Cli;

namespace VELTETRA.Knowledge.Networking.macOS;

/// <summary>
/// Retrieves the state of the Wi-Fi connection for macOS using networksetup, ifconfig, ipconfig, route and scutil under the hood.
/// </summary>
public class WLANStateRetrievalSolution(
    VirtualCli virtualCli,
    ComplexStateRetrievalSolution<SupportedNetworkTypes> supportedNetworkTypesRetrievalSolution,
    ILogger<WLANStateRetrievalSolution> logger) : ComplexStateRetrievalSolution<WLANState>, IWLANStateRetrievalSolution
{
    private readonly VirtualCli _virtualCli = virtualCli;
    private readonly ComplexStateRetrievalSolution<SupportedNetworkTypes> _supportedNetworkTypesRetrievalSolution = supportedNetworkTypesRetrievalSolution;
    private readonly ILogger<WLANStateRetrievalSolution> _logger = logger;

    public override string ApplicabilityScope => "macOS";
    public override string SubjectIdentifier => "wifi";
    public string LogAlias => "WLAN State (macOS)";

    public override async Task<KnowledgeSolutionApplicationResult<WLANState>> Apply(
        string[] parameters,
        CancellationToken ct = default)
    {
        using var operationScope = OperationContext.BeginScopeAtLevel("WLANStateRetrieval", LogLevel.Trace);

        // 1. Check if Wi-Fi is supported
        var supportedNetTypes = (await _supportedNetworkTypesRetrievalSolution.Apply(ct)).Result;
        // A null result from the network-types solution throws here; a failure inside that
        // solution throws from the call above, before this check.
        if (supportedNetTypes == null)
        {
            throw new Exception("Failed to retrieve supported network types.");
        }

        if (!supportedNetTypes.IsWLANCapable)
        {
            throw new NotSupportedException("WLAN isn't supported on this device.");
        }

        // 2. Discover the Wi-Fi interface and check that it is associated
        var wifiInterface = await GetWifiInterfaceName();
        // When no Wi-Fi device is found, the empty output fails the status check below and the
        // result is a disconnected state.
        var ifconfigOutput = string.IsNullOrEmpty(wifiInterface) ? string.Empty : await GetIfconfigOutput(wifiInterface);
        if (!ifconfigOutput.Contains("status: active", StringComparison.OrdinalIgnoreCase))
        {
            // Not being associated is a normal outcome and returns Success with IsConnected false.
            return new KnowledgeSolutionApplicationResult<WLANState>(OperationResultStatus.Success, new WLANState(isConnected: false));
        }

        // 3. Gather connection details
        var state = new WLANState(isConnected: true, await GetSSID(wifiInterface));
        state.IPAddress = await GetIPAddress(wifiInterface);
        // The mask is read from ifconfig's hex form, so netmask 0xffffff00 gives 255.255.255.0.
        // When the pattern is absent, the empty group makes HexMaskToDotted return an empty
        // string.
        state.SubnetMask = HexMaskToDotted(Regex.Match(ifconfigOutput, @"netmask\s+0x([0-9a-fA-F]{8})").Groups[1].Value);
        state.IsDHCPAvailabe = await IsDHCPEnabled(wifiInterface);
        // "inet " with its trailing space does not match "inet6", so IPv4 wins whenever an IPv4
        // address is listed, and IPv6 is reported only without one.
        state.IPVersion = ifconfigOutput.Contains("inet ") ? "IPv4" : ifconfigOutput.Contains("inet6 ") ? "IPv6" : string.Empty;
        state.Gateway = await GetGateway(wifiInterface);
        state.NameServer = await GetNameServer();

        // 4. Connectivity checks
        if (!string.IsNullOrEmpty(state.Gateway))
        {
            // The gateway is pinged only when one was found; otherwise GatewayLink keeps its
            // default.
            state.GatewayLink = await CheckConnectivity(state.Gateway);
        }

        // Internet availability is judged by a ping to a fixed public address, independent of the
        // gateway result.
        state.InternetAvailable = await CheckConnectivity("8.8.8.8");

        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug("[{LogAlias}] WLAN state: connected={Connected}, SSID={SSID}, IP={IP}, internet={Internet}",
                LogAlias, state.IsConnected, state.SSID, state.IPAddress, state.InternetAvailable);
        }

        return new KnowledgeSolutionApplicationResult<WLANState>(OperationResultStatus.Success, state);
    }

    public override Task<KnowledgeSolutionApplicationResult<WLANState>> Apply(
        string parameter,
        CancellationToken ct = default) =>
        Apply([parameter], ct);

    public override Task<KnowledgeSolutionApplicationResult<WLANState>> Apply(
        CancellationToken ct = default) =>
        Apply([], ct);

    #region Private Methods

    private async Task<string> GetWifiInterfaceName()
    {
        var result = await _virtualCli.ExecuteCommand("networksetup", "-listallhardwareports");

        if (result.ExitCode != 0)
        {
            return string.Empty;
        }

        // Parse output looking for the Wi-Fi hardware port followed by its Device line
        var inWifiSection = false;

        foreach (var line in result.StandardOutput.Split('\n'))
        {
            var trimmed = line.Trim();

            if (trimmed.StartsWith("Hardware Port:", StringComparison.OrdinalIgnoreCase))
            {
                var portName = trimmed.Substring("Hardware Port:".Length).Trim();
                // Each Hardware Port line resets the flag, so only a Device line inside the Wi-Fi
                // block is taken. For example, "Hardware Port: Wi-Fi" followed by "Device: en0"
                // returns en0.
                inWifiSection = portName.Equals("Wi-Fi", StringComparison.OrdinalIgnoreCase) ||
                                portName.Equals("AirPort", StringComparison.OrdinalIgnoreCase);
            }
            else if (inWifiSection && trimmed.StartsWith("Device:", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed.Substring("Device:".Length).Trim();
            }
        }

        // Reached when the output lists no Wi-Fi port, or the Wi-Fi port has no Device line.
        return string.Empty;
    }

    private async Task<string> GetIfconfigOutput(string iface)
    {
        var result = await _virtualCli.ExecuteCommand("ifconfig", iface);

        return result.ExitCode == 0 ? result.StandardOutput : string.Empty;
    }

    private async Task<string> GetSSID(string iface)
    {
        // "Current Wi-Fi Network: MyNetwork", or "You are not associated with an AirPort network."
        var result = await _virtualCli.ExecuteCommand("networksetup", $"-getairportnetwork {iface}");
        // The exit code is not checked; the not-associated message simply fails to match and
        // yields an empty SSID. The capture runs to the end of the line, and Trim removes a
        // trailing carriage return.
        var match = Regex.Match(result.StandardOutput, @"Current (?:Wi-Fi|AirPort) Network:\s*(.+)");

        return match.Success ? match.Groups[1].Value.Trim() : string.Empty;
    }

    private async Task<string> GetIPAddress(string iface)
    {
        var result = await _virtualCli.ExecuteCommand("ipconfig", $"getifaddr {iface}");

        return result.ExitCode == 0 ? result.StandardOutput.Trim() : string.Empty;
    }

    private static string HexMaskToDotted(string hex)
    {
        // Anything other than exactly eight hex digits yields an empty string; otherwise each pair
        // of digits becomes one decimal octet.
        if (hex.Length != 8)
        {
            return string.Empty;
        }

        return string.Join(".", Enumerable.Range(0, 4).Select(i => Convert.ToInt32(hex.Substring(i * 2, 2), 16)));
    }

    private async Task<bool> IsDHCPEnabled(string iface)
    {
        // macOS: if ipconfig getpacket succeeds, a DHCP lease is held
        var result = await _virtualCli.ExecuteCommand("ipconfig", $"getpacket {iface}");

        // A lease is assumed only when the command succeeds and prints something.
        return result.ExitCode == 0 && !string.IsNullOrEmpty(result.StandardOutput);
    }

    private async Task<string> GetGateway(string iface)
    {
        // route -n get -ifscope <iface> default → look for "gateway: x.x.x.x"
        var result = await _virtualCli.ExecuteCommand("route", $"-n get -ifscope {iface} default");
        // Multiline makes ^ match at each line start, so the gateway line is found anywhere in the
        // output.
        var match = Regex.Match(result.StandardOutput, @"^\s*gateway:\s*(\S+)", RegexOptions.Multiline);

        return result.ExitCode == 0 && match.Success ? match.Groups[1].Value : string.Empty;
    }

    private async Task<string> GetNameServer()
    {
        // Parse: nameserver[0] : x.x.x.x
        var result = await _virtualCli.ExecuteCommand("scutil", "--dns");
        // Only the first nameserver[0] entry in the output is taken.
        var match = Regex.Match(result.StandardOutput, @"nameserver\[0\]\s*:\s*(\S+)");

        return result.ExitCode == 0 && match.Success ? match.Groups[1].Value : string.Empty;
    }

    private async Task<bool> CheckConnectivity(string host)
    {
        // Sends two echo requests with a wait of 3000 milliseconds, as macOS ping reads -W. The
        // host counts as reachable only with exit code 0 and a Success status.
        var result = await _virtualCli.ExecuteCommand("ping", $"-c 2 -W 3000 {host}");

        if (result.ExitCode != 0)
        {
            _logger.LogDebug("[{LogAlias}] Connectivity check to {Host} failed (exit={Exit})",
                LogAlias, host, result.ExitCode);
        }

        return result.ExitCode == 0 && result.Status == OperationResultStatus.Success;
    }

    #endregion
}
