/*
 * Builds a LANState snapshot for a wired macOS connection by running command-line tools through
 * VirtualCli and parsing their text output. Apply first asks the injected supported-network-types
 * solution whether Ethernet is possible. It then walks the networksetup hardware-port list for the
 * first Ethernet or Thunderbolt device that ifconfig reports as active, and returns a disconnected
 * state if there is none. For a connected interface, each private helper runs its own command
 * (ipconfig, ifconfig, route, scutil, ping). On a non-zero exit a helper returns an empty string
 * or false rather than throwing, so one failed lookup leaves a blank field instead of aborting the
 * snapshot.
 */
using Microsoft.Extensions.Logging;
using VELTETRA.Common;
using VELTETRA.Knowledge.Common;
using VELTETRA.Knowledge.Networking.Common;
using VELTETRA.Logging.Operations;
using VELTETRA.Networking.Capabilities.DTOs;
using VELTETRA.Networking.State.DTOs;
using VELTETRA.Utils.Cli;
using DTOs = VELTETRA.Networking.State.DTOs;

namespace VELTETRA.Knowledge.Networking.macOS;

/// <summary>
/// Retrieves the state of the LAN for macOS using Cli tools like networksetup, ifconfig, route, and scutil under the hood.
/// </summary>
public class LANStateRetrievalSolution(
    VirtualCli virtualCli,
    ComplexStateRetrievalSolution<SupportedNetworkTypes> supportedNetworkTypesRetrievalSolution,
    ILogger<LANStateRetrievalSolution> logger) : ComplexStateRetrievalSolution<DTOs.LANState>, ILANStateRetrievalSolution
{
    private readonly VirtualCli _virtualCli = virtualCli;
    /// <summary>
    /// Consulted before any command runs; its answer decides whether Apply throws or goes on to
    /// discover interfaces.
    /// </summary>
    private readonly ComplexStateRetrievalSolution<SupportedNetworkTypes> _supportedNetworkTypesRetrievalSolution = supportedNetworkTypesRetrievalSolution;
    private readonly ILogger<LANStateRetrievalSolution> _logger = logger;

    public override string ApplicabilityScope => "macOS";
    public override string SubjectIdentifier => "ethernet, lan";
    public string LogAlias => "LAN State (macOS)";

    public override async Task<KnowledgeSolutionApplicationResult<DTOs.LANState>> Apply(
        string[] parameters,
        CancellationToken ct = default)
    {
        // The scope is disposed in the finally block, so it closes on the early disconnected
        // returns and on the capability exceptions alike; the null-conditional dispose there
        // allows this call to return null.
        var operationScope = OperationContext.BeginScopeAtLevel(
            "LANStateRetrieval",
            LogLevel.Trace);

        try
        {
            // 1. Check if Ethernet is supported
            var supportedNetTypes = (await _supportedNetworkTypesRetrievalSolution.Apply(ct)).Result;
            // A missing capability result and a device without Ethernet raise different exception
            // types (Exception versus NotSupportedException), so callers can tell a failed lookup
            // from an unsupported device.
            if (supportedNetTypes == null)
            {
                throw new Exception("Failed to retrieve supported network types.");
            }

            if (!supportedNetTypes.IsEthernetCapable)
            {
                throw new NotSupportedException("Ethernet isn't supported on this device.");
            }

            // 2. Discover the active Ethernet / Thunderbolt interface
            var ethernetInterface = await GetEthernetInterfaceName();
            // Finding no active wired port is a normal outcome: the result is Completed with
            // isConnected false, not an error.
            if (string.IsNullOrEmpty(ethernetInterface))
            {
                return new KnowledgeSolutionApplicationResult<DTOs.LANState>(
                    OperationResultStatus.Completed,
                    new DTOs.LANState(isConnected: false));
            }

            // 3. Check if interface is active
            var isActive = await IsInterfaceActive(ethernetInterface);
            if (!isActive)
            {
                return new KnowledgeSolutionApplicationResult<DTOs.LANState>(
                    OperationResultStatus.Completed,
                    new DTOs.LANState(isConnected: false));
            }

            // 4. Gather connection details
            var state = new DTOs.LANState(isConnected: true);
            // These lookups run one after another, each spawning a separate process; ifconfig
            // alone is run twice here, once for the mask and once for the IP version.
            state.IPAddress = await GetIPAddress(ethernetInterface);
            state.SubnetMask = await GetSubnetMask(ethernetInterface);
            state.IsDHCPAvailabe = await IsDHCPEnabled(ethernetInterface);
            state.IPVersion = await GetIPVersion(ethernetInterface);
            state.Gateway = await GetGateway(ethernetInterface);
            state.NameServer = await GetNameServer();

            // 5. Connectivity checks
            if (!string.IsNullOrEmpty(state.Gateway))
            {
                // The gateway is pinged only when route produced one, so GatewayLink keeps the
                // LANState default when no default route exists for this interface.
                state.GatewayLink = await CheckConnectivity(state.Gateway);
            }

            // Internet reachability is probed against a fixed external address whatever the
            // gateway result was, so a failed gateway ping does not skip this check.
            state.InternetAvailable = await CheckConnectivity("8.8.8.8");

            // The IsEnabled guard avoids building the log argument array when Debug logging is
            // off.
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug(
                    "[{LogAlias}] LAN state: connected={Connected}, IP={IP}, internet={Internet}",
                    LogAlias, state.IsConnected, state.IPAddress, state.InternetAvailable);
            }

            return new KnowledgeSolutionApplicationResult<DTOs.LANState>(
                OperationResultStatus.Completed,
                state);
        }
        finally
        {
            operationScope?.Dispose();
        }
    }

    public override Task<KnowledgeSolutionApplicationResult<DTOs.LANState>> Apply(
        string parameter,
        CancellationToken ct = default) =>
        Apply([parameter], ct);

    public override Task<KnowledgeSolutionApplicationResult<DTOs.LANState>> Apply(
        CancellationToken ct = default) =>
        Apply([], ct);

    #region Private Methods

    /// <summary>
    /// Picks the first wired port that is up. networksetup prints blocks such as "Hardware Port:
    /// Thunderbolt Bridge" followed by "Device: bridge0", and the flag set by each Hardware Port
    /// line decides whether that block's Device line counts. Each candidate device costs one
    /// ifconfig call, and the scan stops at the first active one, so ports listed after it are
    /// never checked.
    /// </summary>
    private async Task<string> GetEthernetInterfaceName()
    {
        var result = await _virtualCli.ExecuteCommand(
            "networksetup",
            "-listallhardwareports");

        if (result.ExitCode != 0)
        {
            return string.Empty;
        }

        // Parse output looking for Ethernet or Thunderbolt ports followed by Device line; the first active one is taken
        var lines = result.StandardOutput.Split('\n');
        // Reset by every Hardware Port line, so a Device line is only taken from a block whose
        // port name matched.
        var inEthernetSection = false;

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();

            if (line.StartsWith("Hardware Port:", StringComparison.OrdinalIgnoreCase))
            {
                var portName = line.Substring("Hardware Port:".Length).Trim();
                // Substring match, case-insensitive, so names like "Thunderbolt Ethernet Slot 1"
                // or "Thunderbolt Bridge" both qualify.
                inEthernetSection = portName.Contains("Ethernet", StringComparison.OrdinalIgnoreCase) ||
                                    portName.Contains("Thunderbolt", StringComparison.OrdinalIgnoreCase);
            }
            else if (inEthernetSection &&
                     line.StartsWith("Device:", StringComparison.OrdinalIgnoreCase))
            {
                var device = line.Substring("Device:".Length).Trim();
                if (await IsInterfaceActive(device))
                {
                    return device;
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// A non-zero exit, for example from an interface name ifconfig does not know, counts as
    /// inactive rather than as an error.
    /// </summary>
    private async Task<bool> IsInterfaceActive(string iface)
    {
        var result = await _virtualCli.ExecuteCommand("ifconfig", iface);

        if (result.ExitCode != 0)
        {
            return false;
        }

        // Look for "status: active" in output
        return result.StandardOutput.Contains("status: active", StringComparison.OrdinalIgnoreCase);
    }

    private async Task<string> GetIPAddress(string iface)
    {
        // The trimmed stdout is taken as the address, since the command prints it followed by a
        // newline; a failed call yields an empty string.
        var result = await _virtualCli.ExecuteCommand("ipconfig", $"getifaddr {iface}");

        return result.ExitCode == 0
            ? result.StandardOutput.Trim()
            : string.Empty;
    }

    private async Task<string> GetSubnetMask(string iface)
    {
        var result = await _virtualCli.ExecuteCommand("ifconfig", iface);

        if (result.ExitCode != 0)
        {
            return string.Empty;
        }

        // Look for: netmask 0xffffff00
        var match = System.Text.RegularExpressions.Regex.Match(
            result.StandardOutput,
            @"netmask\s+0x([0-9a-fA-F]{8})");

        // The pattern needs exactly eight hex digits after "0x", so output without a netmask line
        // yields an empty string.
        if (!match.Success)
        {
            return string.Empty;
        }

        return HexMaskToDotted(match.Groups[1].Value);
    }

    private static string HexMaskToDotted(string hex)
    {
        if (hex.Length != 8)
        {
            return string.Empty;
        }

        var octet1 = Convert.ToInt32(hex[..2], 16);
        var octet2 = Convert.ToInt32(hex.Substring(2, 2), 16);
        var octet3 = Convert.ToInt32(hex.Substring(4, 2), 16);
        var octet4 = Convert.ToInt32(hex.Substring(6, 2), 16);

        return $"{octet1}.{octet2}.{octet3}.{octet4}";
    }

    private async Task<bool> IsDHCPEnabled(string iface)
    {
        // macOS: if ipconfig getpacket succeeds, a DHCP lease is held
        var result = await _virtualCli.ExecuteCommand("ipconfig", $"getpacket {iface}");

        // Both a zero exit code and non-empty output are required before a DHCP lease is reported.
        return result.ExitCode == 0 && !string.IsNullOrEmpty(result.StandardOutput);
    }

    private async Task<string> GetIPVersion(string iface)
    {
        var result = await _virtualCli.ExecuteCommand("ifconfig", iface);

        if (result.ExitCode != 0)
        {
            return string.Empty;
        }

        var output = result.StandardOutput;

        // The trailing space matters: "inet6 " does not contain "inet ", so only an IPv4 line
        // passes this test. When both families are present, IPv4 is reported because it is checked
        // first.
        if (output.Contains("inet ", StringComparison.Ordinal))
        {
            return "IPv4";
        }

        if (output.Contains("inet6 ", StringComparison.Ordinal))
        {
            return "IPv6";
        }

        return string.Empty;
    }

    private async Task<string> GetGateway(string iface)
    {
        // route -n get -ifscope <iface> default → look for "gateway: x.x.x.x"
        var result = await _virtualCli.ExecuteCommand("route", $"-n get -ifscope {iface} default");

        if (result.ExitCode != 0)
        {
            return string.Empty;
        }

        var lines = result.StandardOutput.Split('\n');

        // The first "gateway:" line wins, and the text after the label is returned as is, whatever
        // its form.
        foreach (var line in lines)
        {
            var trimmed = line.Trim();

            if (trimmed.StartsWith("gateway:", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed.Substring("gateway:".Length).Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Not tied to the interface: scutil lists every resolver configuration, and the first
    /// nameserver[0] line in that whole output is taken.
    /// </summary>
    private async Task<string> GetNameServer()
    {
        var result = await _virtualCli.ExecuteCommand("scutil", "--dns");

        if (result.ExitCode != 0)
        {
            return string.Empty;
        }

        // Parse: nameserver[0] : x.x.x.x
        var lines = result.StandardOutput.Split('\n');

        foreach (var line in lines)
        {
            var trimmed = line.Trim();

            if (trimmed.StartsWith("nameserver[0]", StringComparison.OrdinalIgnoreCase))
            {
                var colonIdx = trimmed.IndexOf(':');

                if (colonIdx >= 0)
                {
                    return trimmed[(colonIdx + 1)..].Trim();
                }
            }
        }

        return string.Empty;
    }

    private async Task<bool> CheckConnectivity(string host)
    {
        try
        {
            // Sends two echo requests; reachability means exit code 0 and nothing else.
            var result = await _virtualCli.ExecuteCommand("ping", $"-c 2 -W 3000 {host}");

            var success = result.ExitCode == 0;

            if (!success)
            {
                _logger.LogDebug("[{LogAlias}] Connectivity check to {Host} failed (exit={Exit})",
                    LogAlias, host, result.ExitCode);
            }

            return success;
        }
        catch (Exception ex)
        {
            _logger.LogDebug("[{LogAlias}] Connectivity check to {Host} threw: {Message}",
                LogAlias, host, ex.Message);
            return false;
        }
    }

    #endregion
}
