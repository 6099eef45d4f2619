/*
 * Tests the component download strategies. One test shows that a local host sends a download-type
 * install stage to the hf command, which reads repositories from the temp hub folder, and reports
 * overall progress. Another shows how that strategy reports a repository that is not there. A
 * third selects the HTTP strategy through an environment variable and downloads from an
 * HttpListener on a free local port. Every progress report is copied into _progress so the
 * assertions can inspect the whole sequence.
 */
using System.Net;
using System.Security.Cryptography;
using Autofac;
using VELTETRA.Workloads;
using VELTETRA.Workloads.Capabilities;
using VELTETRA.Workloads.Downloads;

namespace VELTETRA.Tests.Workloads;

[Collection(WorkloadsCollection.Name)]
public class DownloadStrategyTests : WorkloadTestKit
{
    private readonly List<InstallProgress> _progress = new();

    /// <summary>
    /// Copies the fields at each call, so the list keeps each report as it was even if the same
    /// object is reused for later reports.
    /// </summary>
    private void Record(InstallProgress p) => _progress.Add(new InstallProgress
    {
        PercentComplete = p.PercentComplete, BytesDownloaded = p.BytesDownloaded, TotalBytes = p.TotalBytes, Message = p.Message
    });

    /// <summary>
    /// Builds a request for the model-weights component whose target is Temp/target, with one
    /// strategy hint such as hfRepo or url.
    /// </summary>
    private WorkloadComponentDownloadRequest Request(string key, string value) => new()
    {
        ComponentId = "model-weights", StageId = "download-model", StageName = "Download AI model",
        TargetDirectory = Path.Combine(Temp, "target"), StrategyHints = { [key] = value }
    };

    /// <summary>
    /// The same stage is run for each of the three definitions, which shows that the download route
    /// does not depend on the definition.
    /// </summary>
    [Theory]
    [InlineData("ai-inference")]
    [InlineData("ai-api")]
    [InlineData("ai-sandbox")]
    public async Task LocalHostSendsADownloadStageToHfCliWithOverallProgress(string definitionId)
    {
        // The hint "org/model" maps to hub/org/model under VELTETRA_STUB_HF_ROOT, which the test
        // kit sets to Temp/hub.
        var repo = Path.Combine(Temp, "hub", "org", "model");
        Directory.CreateDirectory(repo);
        // 1,500,000 random bytes are enough to give several progress reports and make the byte
        // comparison meaningful.
        var weights = RandomNumberGenerator.GetBytes(1_500_000);
        File.WriteAllBytes(Path.Combine(repo, "weights.bin"), weights);
        File.WriteAllText(Path.Combine(repo, "config.json"), "{}");
        var container = Build();
        var stage = new InstallStageSpec
        {
            Id = "download-model", Name = "Download AI model", Type = "download", ComponentId = "model-weights",
            TargetPath = "model", DownloadHints = new() { ["hfRepo"] = "org/model" }
        };
        // With basePath Temp/target and TargetPath "model", the files are expected in
        // Temp/target/model.
        var config = new WorkloadInstanceConfig { Values = { ["basePath"] = Path.Combine(Temp, "target") } };

        var result = await container.Resolve<IWorkloadHost>().InstallAsync(
            container.Resolve<IEnumerable<IWorkloadDefinition>>().Single(d => d.Id == definitionId), config, [stage], Record);

        Assert.True(result.Success, result.Error);
        Assert.Equal(weights, File.ReadAllBytes(Path.Combine(Temp, "target", "model", "weights.bin")));
        Assert.True(File.Exists(Path.Combine(Temp, "target", "model", "config.json")));
        var bytes = _progress.Skip(1).ToList(); // after the host's own report of the stage's start
        Assert.True(bytes.Count > 2);
        Assert.Equal((100, "weights.bin"), (bytes[^1].PercentComplete, bytes[^1].Message));
        // Zip pairs each report with the next one, so this checks that BytesDownloaded never goes
        // down.
        Assert.True(bytes.Zip(bytes.Skip(1)).All(p => p.First.BytesDownloaded <= p.Second.BytesDownloaded));
    }

    [Fact]
    public async Task HfCliReportsAMissingRepository()
    {
        // Resolves the concrete strategy directly, without the factory or the environment
        // variable.
        var strategy = Build().Resolve<HfCliWorkloadComponentDownloadStrategy>();

        var result = await strategy.DownloadAsync(Request("hfRepo", "org/absent"), Record);

        Assert.False(result.Success);
        // The error has the same form as a failed process stage: "exited with code N | " followed
        // by the error output.
        Assert.Contains("exited with code 1 | Repository Not Found", result.Error);
    }

    [Fact]
    public async Task HttpDownloadsTheHintedFileWithByteProgress()
    {
        var port = TestSupport.FreePort();
        var body = RandomNumberGenerator.GetBytes(1_000_000);
        using var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        listener.Start();
        // Serves exactly one request, writing 1,000,000 bytes as ten 100,000-byte chunks after
        // announcing the length.
        var serving = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.ContentLength64 = body.Length;
            for (var offset = 0; offset < body.Length; offset += 100_000)
                await context.Response.OutputStream.WriteAsync(body.AsMemory(offset, 100_000));
            context.Response.Close();
        });
        // Dispose restores this variable to its value before the test.
        SetEnv("VELTETRA_DOWNLOAD_STRATEGY", "http");
        var strategy = Build().Resolve<IWorkloadComponentDownloadStrategyFactory>().Create();
        Assert.Equal("http", strategy.Id);

        // The file name comes from the last URL segment, so the download is expected at
        // Temp/target/runtime-b1.zip.
        var result = await strategy.DownloadAsync(Request("url", $"http://127.0.0.1:{port}/releases/runtime-b1.zip"), Record);
        // Awaited so that any failure on the server side also fails the test.
        await serving;

        Assert.True(result.Success, result.Error);
        Assert.Equal(body, File.ReadAllBytes(Path.Combine(Temp, "target", "runtime-b1.zip")));
        Assert.True(_progress.Count > 1);
        Assert.Equal((100, body.Length, body.Length), (_progress[^1].PercentComplete, _progress[^1].BytesDownloaded, _progress[^1].TotalBytes));
    }
}
