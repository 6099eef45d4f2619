/*
 * Reports whether the Mac has Wi-Fi and Ethernet-style ports by running networksetup
 * -listallhardwareports once and scanning only its Hardware Port lines. Both flags start false and
 * are only ever set to true, so a port listed twice changes nothing. A command that does not end
 * with Success status raises an exception rather than returning a failed result. Every Apply
 * overload ends in the array form, which does not read its parameters.
 */
using Microsoft.Extensions.Logging;
using VELTETRA.Common;
using VELTETRA.Knowledge.Common;
using VELTETRA.Logging.Operations;
using VELTETRA.Networking.Capabilities.DTOs;
using VELTETRA.Utils.Cli;

namespace VELTETRA.Knowledge.Networking.macOS;

/// <summary>
/// Detects the network types the Mac supports from the hardware ports that networksetup lists.
/// </summary>
public class SupportedNetworkTypesRetrievalSolution(
    VirtualCli virtualCli,
    ILogger<SupportedNetworkTypesRetrievalSolution> logger) : ComplexStateRetrievalSolution<SupportedNetworkTypes>
{
    private readonly VirtualCli _virtualCli = virtualCli;
    private readonly ILogger<SupportedNetworkTypesRetrievalSolution> _logger = logger;

    public override string ApplicabilityScope => "macOS";
    public override string SubjectIdentifier => "wifi, ethernet";
    public string LogAlias => "Network Types (macOS)";

    public override async Task<KnowledgeSolutionApplicationResult<SupportedNetworkTypes>> Apply(
        string[] parameters,
        CancellationToken ct = default)
    {
        using var operationScope = OperationContext.BeginScope("NetworkCapabilityDetection");

        var result = await _virtualCli.ExecuteCommand("networksetup", "-listallhardwareports");

        if (result.Status != OperationResultStatus.Success)
        {
            // The failure surfaces as a plain Exception, so a caller such as the WLAN solution
            // sees it thrown from Apply.
            throw new Exception("Failed to execute 'networksetup -listallhardwareports' command.");
        }

        var supportedNetworkTypes = new SupportedNetworkTypes();

        // Output is a list of blocks: "Hardware Port: Wi-Fi" / "Device: en0" / "Ethernet Address: ..."
        foreach (var line in result.StandardOutput.Split('\n'))
        {
            var trimmed = line.Trim();

            if (!trimmed.StartsWith("Hardware Port:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Takes what follows the label, so "Hardware Port: Thunderbolt Bridge" gives
            // "Thunderbolt Bridge".
            var portName = trimmed.Substring("Hardware Port:".Length).Trim();

            // Wi-Fi and the older AirPort name must match the whole port name, ignoring case.
            if (portName.Equals("Wi-Fi", StringComparison.OrdinalIgnoreCase) ||
                portName.Equals("AirPort", StringComparison.OrdinalIgnoreCase))
            {
                supportedNetworkTypes.IsWLANCapable = true;
            }
            else if (portName.Contains("Ethernet", StringComparison.OrdinalIgnoreCase) ||
                     portName.Contains("Thunderbolt", StringComparison.OrdinalIgnoreCase))
            {
                // Any port whose name contains Ethernet or Thunderbolt counts. So "Thunderbolt
                // Bridge" sets this flag, while a port named "USB 10/100/1000 LAN" sets neither
                // flag.
                supportedNetworkTypes.IsEthernetCapable = true;
            }
        }

        // The check skips building the log arguments when Debug is off.
        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug("[{LogAlias}] WLAN={WLAN}, Ethernet={Ethernet}",
                LogAlias, supportedNetworkTypes.IsWLANCapable, supportedNetworkTypes.IsEthernetCapable);
        }

        return new KnowledgeSolutionApplicationResult<SupportedNetworkTypes>(
            OperationResultStatus.Success,
            supportedNetworkTypes);
    }

    public override Task<KnowledgeSolutionApplicationResult<SupportedNetworkTypes>> Apply(
        string parameter,
        CancellationToken ct = default) =>
        Apply([parameter], ct);

    public override Task<KnowledgeSolutionApplicationResult<SupportedNetworkTypes>> Apply(
        CancellationToken ct = default) =>
        Apply([], ct);
}
