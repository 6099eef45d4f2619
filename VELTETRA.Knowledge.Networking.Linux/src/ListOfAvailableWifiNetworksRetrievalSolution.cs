using VELTETRA.Knowledge.Common;
using VELTETRA.Knowledge.Networking.Common;
using VELTETRA.Knowledge.Networking.Common.DTOs;
using VELTETRA.Utils.SoftwarePackages.AnswerProviders;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Threading.Tasks;

namespace VELTETRA.Knowledge.Networking.Linux;

/// <summary>
/// Linux implementation of WiFi network scanning solution.
/// Delegates to a configurable scan strategy and validates required tools are installed.
/// </summary>
public class ListOfAvailableWifiNetworksRetrievalSolution : 
    ComplexStateRetrievalSolution<IEnumerable<WifiNetworkInformation>>, 
    IListOfAvailableWifiNetworksRetrievalSolution, 
    VELTETRA.Meta.IHaveLogAlias
{
    private readonly IWifiNetworkScanStrategy _scanStrategy;
    private readonly IsPackageInstalledAnswerProvider _isPackageInstalledAnswerProvider;
    private readonly ILogger _logger;

    /// <summary>
    /// With RequiredTools of "nmcli", this yields "Linux,nmcli".
    /// </summary>
    public override string ApplicabilityScope => "Linux," + string.Join(",", _scanStrategy.RequiredTools);

    public override string SubjectIdentifier => "wifi";

    public string LogAlias => $"WiFi Scanner (Linux - {_scanStrategy.Name})";

    /// <summary>
    /// Constructor with dependency injection of strategy, package checker, and logger.
    /// </summary>
    /// <param name="scanStrategy">WiFi scan strategy (nmcli or iw)</param>
    /// <param name="isPackageInstalledAnswerProvider">Service to verify required tools</param>
    /// <param name="logger">Logger instance</param>
    public ListOfAvailableWifiNetworksRetrievalSolution(
        IWifiNetworkScanStrategy scanStrategy,
        IsPackageInstalledAnswerProvider isPackageInstalledAnswerProvider,
        ILogger<ListOfAvailableWifiNetworksRetrievalSolution> logger)
    {
        _scanStrategy = scanStrategy;
        _isPackageInstalledAnswerProvider = isPackageInstalledAnswerProvider;
        _logger = logger;
    }

    /// <summary>
    /// Execute WiFi scan with prerequisite validation.
    /// Verifies all required tools are installed before executing scan.
    /// </summary>
    public override async Task<KnowledgeSolutionApplicationResult<IEnumerable<WifiNetworkInformation>>> Apply(string[] parameters, CancellationToken ct = default)
    {
        // The scope is disposed when the method returns or throws, so a prerequisite failure is
        // also logged inside it.
        using (var _ = VELTETRA.Logging.Operations.OperationContext.BeginScope("WifiNetworkScan"))
        {
            // Validate prerequisites: verify all required tools are installed
            foreach (string requiredTool in _scanStrategy.RequiredTools)
            {
                // Tools are checked one at a time in RequiredTools order, and the first missing
                // one throws, so later tools go unchecked and the scan never starts.
                bool toolInstalled = await _isPackageInstalledAnswerProvider.IsTrueAsync(requiredTool, default);
                if (!toolInstalled)
                    throw new VELTETRA.Common.PrerequisitesNotSatisfiedException(
                        $"Required tool '{requiredTool}' isn't installed for {_scanStrategy.Name} strategy.");
            }
            
            // Only the first parameter is read, as the interface name; any further entries are
            // ignored.
            string interfaceName = parameters[0];

             _logger.LogDebug($"[{LogAlias}] Scanning WiFi networks on interface {interfaceName} using {_scanStrategy.Name} strategy");

            // Execute strategy to retrieve WiFi networks
            var networks = await _scanStrategy.RetrieveAsync(interfaceName, ct);

            // Status is always Success on this path; failures surface only as exceptions. Networks
            // are passed through from the strategy unfiltered.
            return new KnowledgeSolutionApplicationResult<IEnumerable<WifiNetworkInformation>>(
                VELTETRA.Common.OperationResultStatus.Success,
                networks,
                null
            );
        }
    }

    public override Task<KnowledgeSolutionApplicationResult<IEnumerable<WifiNetworkInformation>>> Apply(string parameter, CancellationToken ct = default)
    {
        // The single parameter becomes the interface name.
        return Apply(new[] { parameter }, ct);
    }

    public override Task<KnowledgeSolutionApplicationResult<IEnumerable<WifiNetworkInformation>>> Apply(CancellationToken ct = default)
    {
        return Apply(Array.Empty<string>(), ct);
    }
}
