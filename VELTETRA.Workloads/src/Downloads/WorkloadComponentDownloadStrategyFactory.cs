/*
 * Chooses one of two download strategies from the VELTETRA_DOWNLOAD_STRATEGY environment variable
 * and logs the choice. An unset, blank or unrecognised value yields the hf-cli strategy.
 */
using Microsoft.Extensions.Logging;

namespace VELTETRA.Workloads.Downloads;

/// <summary>
/// Resolves the correct <see cref="IWorkloadComponentDownloadStrategy"/> for the current
/// installation session. Resolution order:
///   1. VELTETRA_DOWNLOAD_STRATEGY environment variable ("http" or "hf-cli")
///   2. Default: "hf-cli"
/// </summary>
public class WorkloadComponentDownloadStrategyFactory : IWorkloadComponentDownloadStrategyFactory
{
    private readonly HfCliWorkloadComponentDownloadStrategy _hfCli;
    private readonly HttpWorkloadComponentDownloadStrategy _http;
    private readonly ILogger<WorkloadComponentDownloadStrategyFactory> _logger;

    public WorkloadComponentDownloadStrategyFactory(
        HfCliWorkloadComponentDownloadStrategy hfCli,
        HttpWorkloadComponentDownloadStrategy http,
        ILogger<WorkloadComponentDownloadStrategyFactory> logger)
    {
        _hfCli = hfCli;
        _http = http;
        _logger = logger;
    }

    public IWorkloadComponentDownloadStrategy Create()
    {
        // The variable is read on every Create call, so changing it affects later calls. Trimming
        // and lowercasing let " HTTP " select http.
        var raw = Environment.GetEnvironmentVariable("VELTETRA_DOWNLOAD_STRATEGY")?.Trim().ToLowerInvariant();

        // "hf" is accepted as an alias, and an all-whitespace value trims to "" and also selects
        // hf-cli.
        return raw switch
        {
            "http" => LogAndReturn(_http),
            "hf" or "hf-cli" or "" or null => LogAndReturn(_hfCli),
            _ => LogUnknownAndFallback(raw)
        };
    }

    private IWorkloadComponentDownloadStrategy LogAndReturn(IWorkloadComponentDownloadStrategy s)
    {
        _logger.LogInformation("[DownloadStrategyFactory] Using strategy: {Id}", s.Id);
        return s;
    }

    /// <summary>
    /// Logs a warning with the raw requested value, then returns hf-cli instead of failing.
    /// </summary>
    private IWorkloadComponentDownloadStrategy LogUnknownAndFallback(string? requested)
    {
        _logger.LogWarning("[DownloadStrategyFactory] Unknown strategy '{Requested}', falling back to hf-cli", requested);
        return _hfCli;
    }
}
