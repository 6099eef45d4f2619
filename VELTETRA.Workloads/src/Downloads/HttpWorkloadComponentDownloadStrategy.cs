using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace VELTETRA.Workloads.Downloads;

/// <summary>
/// Downloads the file at the request's <c>url</c> hint into TargetDirectory
/// (named by the <c>fileName</c> hint, else the URL's last segment), reporting bytes as they arrive.
/// </summary>
public class HttpWorkloadComponentDownloadStrategy : IWorkloadComponentDownloadStrategy
{
    private static readonly HttpClient Http = new();
    private readonly ILogger<HttpWorkloadComponentDownloadStrategy> _logger;

    public HttpWorkloadComponentDownloadStrategy(ILogger<HttpWorkloadComponentDownloadStrategy> logger)
    {
        _logger = logger;
    }

    public string Id => "http";

    public async Task<InstallResult> DownloadAsync(
        WorkloadComponentDownloadRequest request,
        Action<InstallProgress> onProgress,
        CancellationToken ct = default)
    {
        if (!request.StrategyHints.TryGetValue("url", out var url))
            return new InstallResult { Error = $"Component {request.ComponentId} has no url hint" };
        var fileName = request.StrategyHints.GetValueOrDefault("fileName", Path.GetFileName(new Uri(url).LocalPath));

        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
            return new InstallResult { Error = $"GET {url} returned {(int)response.StatusCode}" };

        Directory.CreateDirectory(request.TargetDirectory);
        _logger.LogInformation("[Http] {Stage}: {Url} into {Dir}", request.StageId, url, request.TargetDirectory);

        var aggregator = new DownloadProgressAggregator(response.Content.Headers.ContentLength);
        var progress = new InstallProgress
        {
            StepName = request.StageName, StageId = request.StageId, StageType = "download",
            CurrentStep = request.CurrentStep, TotalSteps = request.TotalSteps, Message = fileName
        };
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        await using var target = File.Create(Path.Combine(request.TargetDirectory, fileName));
        var buffer = new byte[81920];
        var clock = Stopwatch.StartNew();
        long bytes = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), ct);
            bytes += read;
            var speed = $"{bytes / 1024 / Math.Max(clock.Elapsed.TotalSeconds, 0.001):0} KB/s";
            var s = aggregator.Observe(fileName, bytes, response.Content.Headers.ContentLength, speed)!.Value;
            progress.BytesDownloaded = s.BytesDownloaded;
            progress.TotalBytes = s.TotalBytes;
            progress.PercentComplete = s.PercentComplete;
            progress.Speed = s.Speed;
            progress.TimeRemaining = s.TimeRemaining;
            onProgress(progress);
        }

        return new InstallResult { Success = true };
    }
}
