using VELTETRA.Knowledge.Common;
using VELTETRA.Knowledge.Networking.Common;
using VELTETRA.Knowledge.Networking.Common.DTOs;
using VELTETRA.Utils.Cli;

namespace VELTETRA.Knowledge.Networking.Linux;

/// <summary>
/// Linux implementation of WiFi Interface Discovery Solution.
/// Discovers the primary/first available wireless interface on the system.
/// Uses 'iw dev' command to enumerate wireless interfaces.
/// </summary>
public class PrimaryWifiInterfaceRetrievalSolution : ComplexStateRetrievalSolution<WirelessInterface>, IPrimaryWifiInterfaceRetrievalSolution
{
    private readonly VirtualCli _virtualCli;

    public override string ApplicabilityScope => "Linux,iw";

    public override string SubjectIdentifier => "wifi-interface";

    /// <summary>
    /// Constructor with dependency injection of CLI tool.
    /// </summary>
    /// <param name="virtualCli">CLI tool abstraction for system commands</param>
    public PrimaryWifiInterfaceRetrievalSolution(VirtualCli virtualCli)
    {
        _virtualCli = virtualCli;
    }

    /// <summary>
    /// Discover and return the primary wireless interface on the system.
    /// Executes 'iw dev' command to list wireless interfaces and returns the first one found.
    /// </summary>
    public override async Task<KnowledgeSolutionApplicationResult<WirelessInterface>> Apply(string[] parameters, CancellationToken ct = default)
    {
        // Parameters are ignored; every overload runs the same discovery.
        return await Apply(ct);
    }

    /// <summary>
    /// Discover and return the primary wireless interface on the system (parameterized version).
    /// </summary>
    public override async Task<KnowledgeSolutionApplicationResult<WirelessInterface>> Apply(string parameter, CancellationToken ct = default)
    {
        return await Apply(ct);
    }

    /// <summary>
    /// Execute interface discovery to find the primary wireless interface.
    /// </summary>
    public override async Task<KnowledgeSolutionApplicationResult<WirelessInterface>> Apply(CancellationToken ct = default)
    {
        using (var _ = VELTETRA.Logging.Operations.OperationContext.BeginScope("WifiInterfaceDiscovery"))
        {
            // Every failure inside is caught and rethrown as PrerequisitesNotSatisfiedException
            // with a "Failed to discover wireless interface:" prefix. This includes the two
            // prerequisite exceptions thrown below, so callers never see the original exception
            // type.
            try
            {
                // Execute 'iw dev' to list wireless devices
                var result = await _virtualCli.ExecuteCommand("iw", "dev");

                // A non-zero exit from iw is treated as the tool being unavailable.
                if (result.ExitCode != 0)
                {
                    // Check if this is a missing application (not available on this system)
                    throw new VELTETRA.Common.PrerequisitesNotSatisfiedException(
                        $"iw command failed - wireless tools may not be available");
                }

                // Parse 'iw dev' output to extract first wireless interface name
                string interfaceName = ParseWirelessInterfaces(result.StandardOutput);

                if (string.IsNullOrEmpty(interfaceName))
                {
                    throw new VELTETRA.Common.PrerequisitesNotSatisfiedException(
                        "No wireless interfaces found on this system");
                }

                var wirelessInterface = new WirelessInterface(interfaceName);

                return new KnowledgeSolutionApplicationResult<WirelessInterface>(
                    VELTETRA.Common.OperationResultStatus.Success,
                    wirelessInterface,
                    null
                );
            }
            catch (Exception ex)
            {
                throw new VELTETRA.Common.PrerequisitesNotSatisfiedException("Failed to discover wireless interface: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Parse 'iw dev' output to extract the first wireless interface name.
    /// Expected output format:
    /// phy#0
    ///     Interface wlan0
    ///     ssid MyNetwork
    ///     type managed
    /// 
    /// phy#1
    ///     Interface wlan1
    ///     ssid AnotherNetwork
    ///     type managed
    /// </summary>
    private string ParseWirelessInterfaces(string iwDevOutput)
    {
        if (string.IsNullOrEmpty(iwDevOutput))
            return string.Empty;

        // Lines whose trimmed text starts with "Interface " are taken in the order iw prints them,
        // so the primary interface is simply the first one listed. Empty output yields an empty
        // name, which Apply turns into an error.
        var lines = iwDevOutput.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        var interfaceLines = lines.Where(line => line.Trim().StartsWith("Interface "))
                                 .ToList();

        if (!interfaceLines.Any())
            return string.Empty;

        // Return first interface found
        return interfaceLines.First().Trim().Replace("Interface ", "").Trim();
    }
}
