using Microsoft.Extensions.Logging;
using VELTETRA.Workloads.Hosts;

namespace VELTETRA.Workloads.Downloads;

/// <summary>
/// Downloads a Hugging Face repository with the <c>hf</c> CLI
/// (<c>hf download {hfRepo} --local-dir {TargetDirectory}</c>) and turns its
/// per-file tqdm lines into overall install progress.
/// </summary>
public class HfCliWorkloadComponentDownloadStrategy : IWorkloadComponentDownloadStrategy
{
    private readonly ILogger<HfCliWorkloadComponentDownloadStrategy> _logger;

    public HfCliWorkloadComponentDownloadStrategy(ILogger<HfCliWorkloadComponentDownloadStrategy> logger)
    {
        _logger = logger;
    }

    public string Id => "hf-cli";

    public async Task<InstallResult> DownloadAsync(
        WorkloadComponentDownloadRequest request,
        Action<InstallProgress> onProgress,
        CancellationToken ct = default)
    {
        if (!request.StrategyHints.TryGetValue("hfRepo", out var repo))
            return new InstallResult { Error = $"Component {request.ComponentId} has no hfRepo hint" };

        Directory.CreateDirectory(request.TargetDirectory);
        _logger.LogInformation("[HfCli] {Stage}: hf download {Repo} into {Dir}", request.StageId, repo, request.TargetDirectory);

        var aggregator = new DownloadProgressAggregator(null);
        var progress = new InstallProgress
        {
            StepName = request.StageName, StageId = request.StageId, StageType = "download",
            CurrentStep = request.CurrentStep, TotalSteps = request.TotalSteps
        };
        var (exitCode, stderr) = await LocalWorkloadHost.RunProcessAsync(
            "hf", $"download {repo} --local-dir \"{request.TargetDirectory}\"", null, line =>
            {
                var file = new InstallProgress();
                var label = ProgressParser.ExtractLabel(line);
                if (!ProgressParser.TryParse(line, file)) return;
                var snapshot = aggregator.Observe(label, file.BytesDownloaded, file.TotalBytes, file.Speed);
                if (snapshot is not { } s) return;
                progress.BytesDownloaded = s.BytesDownloaded;
                progress.TotalBytes = s.TotalBytes;
                progress.PercentComplete = s.PercentComplete;
                progress.Speed = s.Speed;
                progress.TimeRemaining = s.TimeRemaining;
                progress.Message = label;
                onProgress(progress);
            }, ct);

        return exitCode == 0
            ? new InstallResult { Success = true }
            : new InstallResult { Error = $"hf download {repo} exited with code {exitCode}" + string.Concat(stderr.Select(l => " | " + l)) };
    }
}
