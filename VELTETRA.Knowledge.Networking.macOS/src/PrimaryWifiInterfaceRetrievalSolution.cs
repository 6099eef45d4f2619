/*
 * Finds the device name of the macOS Wi-Fi port by parsing networksetup -listallhardwareports and
 * wraps it in a WirelessInterface. The array and single-string Apply overloads both forward to the
 * token-only Apply. Any failure, whether a non-zero exit, no Wi-Fi port, or another exception
 * during discovery, surfaces as PrerequisitesNotSatisfiedException, so callers deal with one
 * exception type.
 */
using Microsoft.Extensions.Logging;
using VELTETRA.Common;
using VELTETRA.Knowledge.Common;
using VELTETRA.Knowledge.Networking.Common;
using VELTETRA.Knowledge.Networking.Common.DTOs;
using VELTETRA.Logging.Operations;
using VELTETRA.Utils.Cli;

namespace VELTETRA.Knowledge.Networking.macOS;

/// <summary>
/// Retrieves the primary Wi-Fi interface on macOS using networksetup CLI.
/// </summary>
public class PrimaryWifiInterfaceRetrievalSolution(
    VirtualCli virtualCli,
    ILogger<PrimaryWifiInterfaceRetrievalSolution> logger) : ComplexStateRetrievalSolution<WirelessInterface>, IPrimaryWifiInterfaceRetrievalSolution
{
    private readonly VirtualCli _virtualCli = virtualCli;
    private readonly ILogger<PrimaryWifiInterfaceRetrievalSolution> _logger = logger;

    public override string ApplicabilityScope => "macOS";
    public override string SubjectIdentifier => "wifi-interface";
    public string LogAlias => "WiFi Interface (macOS)";

    public override async Task<KnowledgeSolutionApplicationResult<WirelessInterface>> Apply(
        string[] parameters,
        CancellationToken ct = default)
    {
        return await Apply(ct);
    }

    public override async Task<KnowledgeSolutionApplicationResult<WirelessInterface>> Apply(
        string parameter,
        CancellationToken ct = default)
    {
        return await Apply(ct);
    }

    public override async Task<KnowledgeSolutionApplicationResult<WirelessInterface>> Apply(
        CancellationToken ct = default)
    {
        // Disposed by the using declaration, so the scope closes on both the success path and the
        // thrown exceptions.
        using var operationScope = OperationContext.BeginScope("WifiInterfaceDiscovery");

        try
        {
            var result = await _virtualCli.ExecuteCommand(
                "networksetup",
                "-listallhardwareports");

            if (result.ExitCode != 0)
            {
                throw new PrerequisitesNotSatisfiedException(
                    "networksetup command failed — unable to discover wireless interface");
            }

            var interfaceName = ParseWifiInterface(result.StandardOutput);

            // An empty name covers both a missing Wi-Fi block and a Device line with nothing after
            // the label.
            if (string.IsNullOrEmpty(interfaceName))
            {
                throw new PrerequisitesNotSatisfiedException(
                    "No Wi-Fi interface found on this system");
            }

            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug("[{LogAlias}] Discovered Wi-Fi interface: {Interface}",
                    LogAlias, interfaceName);
            }

            var wifiInterface = new WirelessInterface(interfaceName);

            return new KnowledgeSolutionApplicationResult<WirelessInterface>(
                OperationResultStatus.Completed,
                wifiInterface);
        }
        catch (PrerequisitesNotSatisfiedException)
        {
            // Rethrown as is, so the two specific messages above are not wrapped again by the
            // general handler below.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception is converted and keeps only its message, not the original
            // exception object.
            throw new PrerequisitesNotSatisfiedException(
                $"Failed to discover wireless interface: {ex.Message}");
        }
    }

    /// <summary>
    /// Parses 'networksetup -listallhardwareports' output to find the Wi-Fi interface.
    /// </summary>
    private static string ParseWifiInterface(string output)
    {
        if (string.IsNullOrEmpty(output))
        {
            return string.Empty;
        }

        // Needs an exact, case-insensitive "Wi-Fi" port name, unlike the substring test the LAN
        // solution uses for wired ports. For "Hardware Port: Wi-Fi" followed by "Device: en0" the
        // result is "en0". Whether the interface is up is not checked, and the first Device line
        // in that block is returned.
        var lines = output.Split('\n');
        var inWifiSection = false;

        foreach (var line in lines)
        {
            var trimmed = line.Trim();

            if (trimmed.StartsWith("Hardware Port:", StringComparison.OrdinalIgnoreCase))
            {
                var portName = trimmed.Substring("Hardware Port:".Length).Trim();
                inWifiSection = portName.Equals("Wi-Fi", StringComparison.OrdinalIgnoreCase);
            }
            else if (inWifiSection && trimmed.StartsWith("Device:", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed.Substring("Device:".Length).Trim();
            }
        }

        return string.Empty;
    }
}
