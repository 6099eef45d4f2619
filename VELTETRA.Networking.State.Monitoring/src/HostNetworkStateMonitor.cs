/*
 * Polls the host's network state on a fixed interval as a background service and turns each
 * reading into shared state, log lines and a debounced internet-availability callback. At start it
 * reads once which network types the host supports. Each cycle then queries the WLAN and LAN
 * retrieval solutions only for supported types, writes their results into the shared state
 * service, and compares them with the previous cycle. Internet availability is the OR of both
 * interfaces and is reported only after two consecutive polls agree on a new value, while link
 * changes are logged at once. The parent context and the callback must be set before the service
 * starts to affect its scope and its first report.
 */
using VELTETRA.Logging.Operations;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using VELTETRA.Meta;
using VELTETRA.Knowledge.Networking.Common;
using VELTETRA.Networking.State.DTOs;
using VELTETRA.Knowledge.Common;
using VELTETRA.Networking.Capabilities.DTOs;

namespace VELTETRA.Networking.State;

public class HostNetworkStateMonitor(IHostNetworkStateService networkStateService,
    IWLANStateRetrievalSolution WLANStateRetrievalSolution,
    ILANStateRetrievalSolution LANStateRetrievalSolution,
    ComplexStateRetrievalSolution<SupportedNetworkTypes> supportedNetworkTypesRetrievalSolution,
    ILogger<HostNetworkStateMonitor> logger,
    TimeSpan pollInterval) : BackgroundService, IHaveLogAlias, IOperationAwareHostedService
{
    public string LogAlias => "Network Monitor";

    private readonly IHostNetworkStateService _networkStateService = networkStateService;
    private readonly ILANStateRetrievalSolution _LANStateRetrievalSolution = LANStateRetrievalSolution;
    private readonly IWLANStateRetrievalSolution _WLANStateRetrievalSolution = WLANStateRetrievalSolution;
    private readonly ILogger<HostNetworkStateMonitor> _logger = logger;
    private readonly TimeSpan _pollInterval = pollInterval;
    private readonly ComplexStateRetrievalSolution<SupportedNetworkTypes> _supportedNetworkTypesRetrievalSolution = supportedNetworkTypesRetrievalSolution;

    /// <summary>
    /// Filled once by the initialization step in ExecuteAsync; if retrieval yields no result it
    /// stays null and every cycle returns early with a warning.
    /// </summary>
    private SupportedNetworkTypes? _supportedNetworkTypes;
    private OperationContext.OperationContextHolder? _parentOperationContext;

    /// <summary>
    /// Marks that the baseline has been taken; the three previous-value fields below only hold
    /// meaningful values once this is true.
    /// </summary>
    private bool _firstPollComplete;
    private bool _prevInternetAvailable;
    private bool _prevWlanConnected;
    private bool _prevLanConnected;

    /// <summary>
    /// Debounce state: set when one poll disagrees with _prevInternetAvailable, holding the
    /// disagreeing value until the next poll confirms or drops it.
    /// </summary>
    private bool _internetChangePending;
    private bool _pendingInternetValue;

    /// <summary>
    /// Receives the initial availability on the first poll and afterwards only confirmed changes; a
    /// callback set after the first poll never gets the initial value.
    /// </summary>
    private Action<bool>? _onInternetStateChanged;

    /// <summary>
    /// Only takes effect if called before ExecuteAsync runs, since the parent is read once when the
    /// monitoring scope opens.
    /// </summary>
    public void SetParentOperationContext(OperationContext.OperationContextHolder parentContext)
    {
        _parentOperationContext = parentContext;
    }

    /// <summary>
    /// Sets a callback that is invoked when the host's actual external internet availability changes.
    /// True = at least one configured interface can reach the internet.
    /// False = no interface can reach the internet (total loss).
    /// </summary>
    public void SetInternetStateChangedCallback(Action<bool> callback)
    {
        _onInternetStateChanged = callback;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Nests the whole monitoring run under the given parent operation, otherwise starts a new
        // root; the scope lasts until the loop exits.
        using var monitoringOp = _parentOperationContext != null
            ? OperationContext.BeginScopeWithParent("NetworkMonitoring", _parentOperationContext)
            : OperationContext.BeginRootScope("NetworkMonitoring");

        using (OperationContext.BeginScope("NetworkMonitorInitialization"))
        {
            _logger.LogDebug($"[{LogAlias}] Starting network state monitor (poll interval: {_pollInterval.TotalSeconds:0.#}s) — detecting supported network types...");
            // Capabilities are read once per run, so an interface type that appears later is not
            // polled during this run.
            var supportedNetworkTypesApplicationResult = await _supportedNetworkTypesRetrievalSolution.Apply(stoppingToken);
            _supportedNetworkTypes = supportedNetworkTypesApplicationResult.Result;
            _logger.LogDebug(
                $"[{LogAlias}] Network types detected — WLAN={_supportedNetworkTypes?.IsWLANCapable}, Ethernet={_supportedNetworkTypes?.IsEthernetCapable}");
        }

        // Each iteration polls and then waits; the cancellation checks in the catch blocks decide
        // whether an exception ends the loop or is logged and retried.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await UpdateNetworkState(stoppingToken);
                await Task.Delay(_pollInterval, stoppingToken);
            }
            catch (TaskCanceledException)
            {
                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    _logger.LogDebug("[" + LogAlias + "] Network state monitoring gracefully stopped.");
                }

                break;
            }
            catch (OperationCanceledException)
            {
                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    _logger.LogDebug("[" + LogAlias + "] Network state monitoring gracefully stopped.");
                }

                break;
            }
            catch (Exception ex)
            {
                if (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogError(ex, "[" + LogAlias + "] An error occurred while updating network state.");
                    // Waits a full interval before retrying, so a persistent error is logged at
                    // most once per interval; SuppressThrowing lets a stop during this wait end
                    // without an exception, after which the loop condition exits.
                    await Task.Delay(_pollInterval, stoppingToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
                }
                else
                {
                    if (_logger.IsEnabled(LogLevel.Debug))
                    {
                        _logger.LogDebug("[" + LogAlias + "] Network state monitoring stopped during shutdown.");
                    }
                }
            }
        }
    }

    private async Task UpdateNetworkState(CancellationToken cancellationToken)
    {
        using var operationScope = OperationContext.BeginScope("NetworkStateUpdate");

        // Skips the whole cycle with a warning, leaving the shared state untouched.
        if (_supportedNetworkTypes is null)
        {
            _logger.LogWarning("[" + LogAlias + "] Supported network types are not yet retrieved. Perhaps network state monitor is being used incorrectly.");
            return;
        }

        WLANState? wlanState = null;
        LANState? lanState = null;

        long wlanElapsed = 0, lanElapsed = 0;

        // Unsupported interfaces are never queried, so their state stays null here and their part
        // of the shared state is not written. WLAN and LAN are queried one after the other, so a
        // cycle lasts their combined time before the poll interval wait starts.
        if (_supportedNetworkTypes.IsWLANCapable)
        {
            var wlanSw = System.Diagnostics.Stopwatch.StartNew();
            var wlanResult = await GetWLANState(cancellationToken);
            wlanSw.Stop();
            wlanElapsed = wlanSw.ElapsedMilliseconds;
            wlanState = wlanResult.Result;
            _networkStateService.CurrentState.WLANState = wlanState;
        }

        if (_supportedNetworkTypes.IsEthernetCapable)
        {
            var lanSw = System.Diagnostics.Stopwatch.StartNew();
            var lanResult = await GetLANState(cancellationToken);
            lanSw.Stop();
            lanElapsed = lanSw.ElapsedMilliseconds;
            lanState = lanResult.Result;
            _networkStateService.CurrentState.LANState = lanState;
        }

        // A null state counts as disconnected, so an unsupported interface or a null result reads
        // as false.
        var wlanConnected = wlanState?.IsConnected ?? false;
        var lanConnected = lanState?.IsConnected ?? false;

        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug($"[{LogAlias}] cycle: WLAN {wlanElapsed}ms ({Status("wlan")}) | LAN {lanElapsed}ms ({Status("lan")})");

            // Any argument other than "wlan" is treated as LAN.
            string Status(string iface) =>
                iface == "wlan"
                    ? (_supportedNetworkTypes.IsWLANCapable
                        ? (wlanConnected ? $"connected ssid={wlanState?.SSID ?? "?"} internet={(wlanState?.InternetAvailable ?? false ? "y" : "n")}" : "down")
                        : "n/a")
                    : (_supportedNetworkTypes.IsEthernetCapable
                        ? (lanConnected ? $"connected ip={lanState?.IPAddress ?? "?"} internet={(lanState?.InternetAvailable ?? false ? "y" : "n")}" : "down")
                        : "n/a");
        }

        // Available if either interface reports internet; a null state contributes false.
        var currentInternetAvailable = (wlanState?.InternetAvailable ?? false) || (lanState?.InternetAvailable ?? false);

        // The first poll sets the baseline without debouncing: it logs a one-line summary, seeds
        // all previous values and fires the callback with the initial availability, even when that
        // is false.
        if (!_firstPollComplete)
        {
            var parts = new[]
            {
                _supportedNetworkTypes.IsWLANCapable
                    ? (wlanConnected ? $"WLAN: connected ({wlanState?.SSID ?? "unknown"}), internet {(wlanState?.InternetAvailable ?? false ? "available" : "unavailable")}" : "WLAN: not connected")
                    : null,
                _supportedNetworkTypes.IsEthernetCapable
                    ? (lanConnected ? $"LAN: connected ({lanState?.IPAddress ?? "unknown"}), internet {(lanState?.InternetAvailable ?? false ? "available" : "unavailable")}" : "LAN: not connected")
                    : null,
            };
            // Unsupported interfaces give null entries, which are dropped so the summary lists
            // only supported ones.
            var summary = string.Join(" | ", parts.Where(p => p != null));
            _logger.LogInformation("[" + LogAlias + "] " + summary);

            _firstPollComplete = true;
            _prevInternetAvailable = currentInternetAvailable;
            _prevWlanConnected = wlanConnected;
            _prevLanConnected = lanConnected;
            _onInternetStateChanged?.Invoke(currentInternetAvailable);
        }
        else
        {
            // A change is confirmed only when two consecutive polls both differ from the last
            // reported value. Example: reported true, poll A reads false so the change becomes
            // pending, poll B reads false again so the loss is logged and the callback gets false;
            // had poll B read true, the pending change would be cleared and nothing reported.
            if (currentInternetAvailable != _prevInternetAvailable)
            {
                if (_internetChangePending && _pendingInternetValue == currentInternetAvailable)
                {
                    if (currentInternetAvailable)
                    {
                        // When both interfaces have internet, WLAN is named as the source.
                        var source = (wlanState?.InternetAvailable ?? false) ? $"WLAN ({wlanState?.SSID ?? "unknown"})" : "LAN";
                        _logger.LogInformation("[" + LogAlias + "] Internet connectivity restored via " + source);
                    }
                    else
                    {
                        _logger.LogInformation("[" + LogAlias + "] Internet connectivity lost");
                    }
                    _prevInternetAvailable = currentInternetAvailable;
                    _internetChangePending = false;
                    _onInternetStateChanged?.Invoke(currentInternetAvailable);
                }
                else
                {
                    _internetChangePending = true;
                    _pendingInternetValue = currentInternetAvailable;
                }
            }
            else
            {
                // Reading the reported value again cancels any pending change, so a flicker
                // lasting a single poll is never reported.
                _internetChangePending = false;
            }

            // Link changes are logged on the first differing poll, without the debounce used for
            // internet availability.
            if (wlanConnected != _prevWlanConnected)
            {
                if (wlanConnected)
                    _logger.LogInformation($"[{LogAlias}] WLAN connected ({wlanState?.SSID ?? "unknown"})");
                else
                    _logger.LogInformation("[" + LogAlias + "] WLAN disconnected");

                _prevWlanConnected = wlanConnected;
            }

            if (lanConnected != _prevLanConnected)
            {
                if (lanConnected)
                    _logger.LogInformation($"[{LogAlias}] LAN connected ({lanState?.IPAddress ?? "unknown"})");
                else
                    _logger.LogInformation("[" + LogAlias + "] LAN disconnected");

                _prevLanConnected = lanConnected;
            }
        }
    }

    /// <summary>
    /// Thin wrappers that pass the cancellation token straight to the platform-specific retrieval
    /// solutions.
    /// </summary>
    private async Task<KnowledgeSolutionApplicationResult<WLANState>> GetWLANState(CancellationToken cancellationToken)
    {
        return await _WLANStateRetrievalSolution.Apply(cancellationToken);
    }

    private async Task<KnowledgeSolutionApplicationResult<LANState>> GetLANState(CancellationToken cancellationToken)
    {
        return await _LANStateRetrievalSolution.Apply(cancellationToken);
    }
}
