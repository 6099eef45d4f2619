/*
 * Keeps the shared domain manager state current while internet is available. Start runs one poll
 * at once and arms a timer that repeats it every PollInterval; Stop disposes the timer. Each poll
 * reads the identity, asks the service for eligibility and, when the service knows the instance,
 * for the external IP, then writes these plus LastUpdated and LastError into the shared
 * CurrentState. A semaphore lets only one poll run at a time. The previous-state fields only
 * choose which log line a poll writes, and failures are recorded in LastError instead of being
 * rethrown.
 */
using Microsoft.Extensions.Logging;
using VELTETRA.DomainManager.Client.DTOs;

namespace VELTETRA.DomainManager.Client;

/// <summary>
/// Monitors domain registration state by polling the Domain Manager API service.
/// Start()/Stop() are called when internet availability transitions.
/// When running, polls every 5 minutes.
/// </summary>
public class DomainManagerStateMonitor
{
    /// <summary>
    /// Also used as the timer's first delay, because Start already polls immediately.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(5);

    private readonly IDomainManagerStateService _stateService;
    private readonly IDomainManagerApiClient _client;
    private readonly Func<string> _getInstanceIdentity;
    private readonly ILogger<DomainManagerStateMonitor> _logger;

    /// <summary>
    /// Non-null only between Start and Stop.
    /// </summary>
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Written only under _lock in Start and Stop, but PollAsync reads it without the lock, so a
    /// poll already past its check still finishes after Stop.
    /// </summary>
    private bool _isRunning;
    /// <summary>
    /// Set once and never reset, even across Stop and Start, so the first-poll summary is logged
    /// once per object; a failed first poll leaves it false.
    /// </summary>
    private bool _firstPollComplete;
    private readonly object _lock = new();
    // One poll at a time: Stop then Start, or a slow service, must not let two polls update the state together.
    private readonly SemaphoreSlim _pollGate = new(1, 1);

    // Previous-state tracking for change logging
    private string? _prevExternalIp;
    /// <summary>
    /// Starts false and is set false by both catch blocks, so the next successful non-first poll
    /// logs "Service restored".
    /// </summary>
    private bool _prevServiceAvailable;

    /// <summary>
    /// Initialises a new instance of <see cref="DomainManagerStateMonitor"/>.
    /// </summary>
    /// <param name="stateService">Shared singleton service that holds the latest domain manager state.</param>
    /// <param name="client">API client used to communicate with the domain manager service.</param>
    /// <param name="instanceIdentityProvider">Function that returns the current instance identity string.</param>
    /// <param name="logger">Logger for diagnostic output.</param>
    public DomainManagerStateMonitor(
        IDomainManagerStateService stateService,
        IDomainManagerApiClient client,
        Func<string> instanceIdentityProvider,
        ILogger<DomainManagerStateMonitor> logger)
    {
        _stateService = stateService;
        _client = client;
        _getInstanceIdentity = instanceIdentityProvider;
        _logger = logger;
    }

    /// <summary>
    /// Starts polling. Called when internet becomes available.
    /// Immediately executes an initial poll before starting the periodic timer.
    /// </summary>
    public void Start()
    {
        lock (_lock)
        {
            if (_isRunning)
            {
                return;
            }

            _isRunning = true;
            _logger.LogDebug("Domain manager monitor started (internet available)");
            // The task is discarded because PollAsync catches and logs its own errors.
            _ = PollAsync();

            // Timer ticks that overlap a slow poll wait on _pollGate instead of running alongside
            // it.
            _timer = new System.Threading.Timer(state => _ = PollAsync(), null, PollInterval, PollInterval);
        }
    }

    /// <summary>
    /// Stops polling. Called when internet becomes unavailable.
    /// </summary>
    public void Stop()
    {
        lock (_lock)
        {
            if (!_isRunning)
            {
                return;
            }

            _isRunning = false;
            _timer?.Dispose();
            _timer = null;
            _logger.LogDebug("Domain manager monitor stopped (internet unavailable)");
        }
    }

    public async Task PollAsync()
    {
        // Checked before waiting on the gate, so a tick after Stop does nothing.
        if (!_isRunning)
        {
            return;
        }

        await _pollGate.WaitAsync();
        try
        {
            string instanceIdentity = _getInstanceIdentity();
            // For example, "App;2.1;xyz" gives "xyz".
            string uniqueId = ExtractUniqueId(instanceIdentity);

            if (string.IsNullOrEmpty(uniqueId))
            {
                // With no unique id, the first such poll logs once and counts as the first poll;
                // Eligibility and ExternalIp stay untouched.
                if (!_firstPollComplete)
                {
                    _logger.LogInformation(
                        "[Domain Manager] Service reachable. Instance has no cloud identity yet — skipping domain registration lookup.");
                    _firstPollComplete = true;
                    _prevServiceAvailable = true;
                }

                _stateService.CurrentState.LastUpdated = DateTime.UtcNow;
                _stateService.CurrentState.LastError = null;
                return;
            }

            DomainEligibilityResult eligibility = await _client.CheckEligibilityAsync(instanceIdentity);
            _stateService.CurrentState.Eligibility = eligibility;

            string? currentIp = null;
            // The IP is fetched only when the service returned an InstanceId; otherwise currentIp
            // stays null and CurrentState.ExternalIp keeps its earlier value.
            if (!string.IsNullOrEmpty(eligibility.InstanceId))
            {
                ExternalIpResult externalIp = await _client.GetExternalIpAsync(instanceIdentity);
                _stateService.CurrentState.ExternalIp = externalIp;
                currentIp = externalIp.IpAddress;
            }

            _stateService.CurrentState.LastUpdated = DateTime.UtcNow;
            _stateService.CurrentState.LastError = null;

            // Secure ownership assertion: never trust a domain that belongs to a different instance.
            bool ownershipConfirmed = !string.IsNullOrEmpty(eligibility.InstanceId)
                                      && string.Equals(
                                          eligibility.InstanceId,
                                          uniqueId,
                                          StringComparison.OrdinalIgnoreCase);
            // Needs ownership, the registration flag and a non-empty domain; it only shapes the
            // first-poll message.
            bool ownAndRegistered = ownershipConfirmed
                                    && eligibility.HasSubdomainRegistration
                                    && !string.IsNullOrEmpty(eligibility.ExistingFullDomain);

            // The first successful lookup logs a summary and seeds the previous-state fields, then
            // returns so no "restored" or "changed" line follows it.
            if (!_firstPollComplete)
            {
                string domainInfo = ownAndRegistered
                    ? $"registered domain: {eligibility.ExistingFullDomain}"
                    : "no domain registered to this instance";

                _logger.LogInformation(
                    "[Domain Manager] Service online. External IP: {ExternalIp}, {DomainInfo}",
                    currentIp, domainInfo);

                // This also fires when the service reports a registration but an empty InstanceId.
                if (eligibility.HasSubdomainRegistration && !ownershipConfirmed)
                {
                    _logger.LogWarning(
                        "[Domain Manager] Eligibility response returned a domain ({Domain}) but its " +
                        "InstanceId ({ResponseInstanceId}) does not match our local identity ({OurInstanceId}). " +
                        "Ignoring the domain — this should not happen.",
                        eligibility.ExistingFullDomain,
                        eligibility.InstanceId, uniqueId);
                }

                _firstPollComplete = true;
                _prevExternalIp = currentIp;
                _prevServiceAvailable = true;

                return;
            }

            // A restore message takes priority, so an IP change during an outage is not logged
            // separately.
            if (!_prevServiceAvailable)
            {
                _logger.LogInformation(
                    "[Domain Manager] Service restored. External IP: {ExternalIp}",
                    currentIp);
            }
            else if (_prevExternalIp != null && _prevExternalIp != currentIp)
            {
                // When the previous IP was null, a newly seen IP is not reported as a change.
                _logger.LogInformation(
                    "[Domain Manager] External IP changed: {PreviousIp} → {CurrentIp}",
                    _prevExternalIp, currentIp);
            }

            _prevExternalIp = currentIp;
            _prevServiceAvailable = true;
        }
        catch (HttpRequestException ex)
        {
            // Only the first failure after an available state uses the "became unreachable"
            // wording; repeated failures log the shorter line every poll.
            if (_prevServiceAvailable && _firstPollComplete)
            {
                _logger.LogWarning(
                    "[Domain Manager] Service became unreachable: {Message}", ex.Message);
            }
            else
            {
                _logger.LogWarning("Domain manager unreachable: {Message}", ex.Message);
            }

            _stateService.CurrentState.LastError = "Unreachable: " + ex.Message;
            _prevServiceAvailable = false;
        }
        catch (Exception ex)
        {
            // Any other exception is logged with its stack trace, and LastError gets the bare
            // message without the "Unreachable: " prefix.
            _logger.LogError(ex, "[Domain Manager] Failed to retrieve state from Domain Manager service.");

            _stateService.CurrentState.LastError = ex.Message;
            _prevServiceAvailable = false;
        }
        finally
        {
            // Released in finally, so a failed poll never blocks later ones.
            _pollGate.Release();
        }
    }

    private static string ExtractUniqueId(string instanceIdentity)
    {
        if (string.IsNullOrEmpty(instanceIdentity))
        {
            return string.Empty;
        }

        string[] parts = instanceIdentity.Split(';');
        // Fewer than three segments yields no unique id, and segments after the third are ignored;
        // for example, "a;b;c;d" gives "c".
        return parts.Length >= 3 ? parts[2] : string.Empty;
    }
}
