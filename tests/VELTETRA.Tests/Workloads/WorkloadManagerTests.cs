/*
 * Exercises IWorkloadManager on the "local" host with the ai-sandbox and ai-inference definitions.
 * The instance returned by InstallAsync is read again after StartAsync and StopAsync, so the tests
 * expect it to reflect later state changes. Persistence is checked by building a fresh container
 * over the same temp databases and calling LoadAsync. Further tests cover install stages running
 * in order, the error text of a failed stage, cancelling an install, a stop or a start, and a
 * start that fails the health gate.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Autofac;
using VELTETRA.Workloads;
using VELTETRA.Workloads.Capabilities;

namespace VELTETRA.Tests.Workloads;

[Collection(WorkloadsCollection.Name)]
public class WorkloadManagerTests : WorkloadTestKit
{
    /// <summary>
    /// Each test uses a fresh port, and the sandbox runs its health endpoint on that port.
    /// </summary>
    private Dictionary<string, string> SandboxConfig(int port) => new()
    {
        ["basePath"] = Path.Combine(Temp, "workloads", "ai-sandbox"),
        ["port"] = port.ToString()
    };

    [Fact]
    public async Task SandboxInstallsStartsHealthyStopsReloadsAndUninstalls()
    {
        var port = TestSupport.FreePort();
        var config = SandboxConfig(port);
        var manager = Build().Resolve<IWorkloadManager>();

        var instance = await manager.InstallAsync("ai-sandbox", "local", config);
        Assert.Equal(WorkloadLifecycleState.Installed, instance.State);
        Assert.True(Directory.Exists(config["basePath"]));

        await manager.StartAsync(instance.InstanceId);
        Assert.Equal(WorkloadLifecycleState.Running, instance.State);
        Assert.Equal(port, instance.Port);
        using (var http = new HttpClient())
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync($"http://127.0.0.1:{port}/health")).StatusCode);

        // The PID is saved before stopping, because after the stop the process must be gone.
        var pid = instance.ProcessId!.Value;
        await manager.StopAsync(instance.InstanceId);
        Assert.Equal(WorkloadLifecycleState.Stopped, instance.State);
        // GetProcessById throws ArgumentException when no process with that id is running, which
        // shows the stop ended the process.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));

        // A second container over the same databases must load the stopped instance with its Id,
        // state and config.
        var reloaded = Build().Resolve<IWorkloadManager>();
        await reloaded.LoadAsync();
        var loaded = Assert.Single(reloaded.GetInstances("ai-sandbox"));
        Assert.Equal((instance.InstanceId, WorkloadLifecycleState.Stopped), (loaded.InstanceId, loaded.State));
        Assert.Equal(config["basePath"], loaded.Config.Values["basePath"]);

        await reloaded.UninstallAsync(loaded.InstanceId);
        Assert.False(Directory.Exists(config["basePath"]));
        // A third container confirms that uninstall also removed the stored record.
        var third = Build().Resolve<IWorkloadManager>();
        await third.LoadAsync();
        Assert.Empty(third.GetInstances());
    }

    [Fact]
    public async Task InferenceIsRefusedOnLinuxWithItsMissingPrerequisites()
    {
        if (!OperatingSystem.IsLinux()) return;
        var manager = Build().Resolve<IWorkloadManager>();
        var basePath = Path.Combine(Temp, "workloads", "ai-inference");

        // The refusal shows up as an Error state on the instance, not as an exception, and no base
        // folder is created.
        var instance = await manager.InstallAsync("ai-inference", "local", new() { ["basePath"] = basePath });

        Assert.Equal(WorkloadLifecycleState.Error, instance.State);
        Assert.Contains("Requires macOS, found Linux", instance.Error);
        Assert.False(Directory.Exists(basePath));
    }

    [Fact]
    public async Task InstallRunsProcessStepsInOrderStreamsProgressAndStopsAtTheFailingStep()
    {
        // Provides repository org/tools with a 600,000-byte file for the hf download in the first
        // stage.
        var hub = Path.Combine(Temp, "hub", "org", "tools");
        Directory.CreateDirectory(hub);
        File.WriteAllBytes(Path.Combine(hub, "tool.bin"), new byte[600_000]);
        // The stages run in order: fetch streams its progress, check fails with exit code 3 and a
        // message on stderr, and never must not run.
        var stages = new List<InstallStageSpec>
        {
            new() { Id = "fetch", Name = "Fetch tools", Type = "process", Command = "hf", Arguments = "download org/tools --local-dir tools", StreamProgress = true },
            new() { Id = "check", Name = "Check mirror", Type = "process", Command = "sh", Arguments = "-c \"echo mirror unreachable >&2; exit 3\"" },
            new() { Id = "never", Name = "Never", Type = "process", Command = "sh", Arguments = "-c \"touch never\"" }
        };
        var progress = new List<(string? Stage, int? Percent)>();
        var config = SandboxConfig(TestSupport.FreePort());
        var manager = Build().Resolve<IWorkloadManager>();

        var instance = await manager.InstallAsync("ai-sandbox", "local", config, stages, p => progress.Add((p.StageId, p.PercentComplete)));

        Assert.Equal(WorkloadLifecycleState.Error, instance.State);
        // The error format is the stage Name, then "exited with code N | ", then the stage's error
        // output.
        Assert.Equal("Check mirror: exited with code 3 | mirror unreachable", instance.Error);
        // --local-dir tools is relative, so the file lands under basePath, which shows the process
        // ran in that folder.
        Assert.True(File.Exists(Path.Combine(config["basePath"], "tools", "tool.bin")));
        Assert.False(File.Exists(Path.Combine(config["basePath"], "never")));
        Assert.Contains(("fetch", 100), progress);
        // No progress arrives for the stage after the failure, and the stage ids appear in the
        // order they ran.
        Assert.Equal(["fetch", "check"], progress.Select(p => p.Stage).Distinct());
    }

    [Fact]
    public async Task CancelledInstallEndsInErrorAndTheWorkloadCanBeInstalledAgain()
    {
        var config = SandboxConfig(TestSupport.FreePort());
        var manager = Build().Resolve<IWorkloadManager>();
        // The 30 s sleep cannot finish before the 300 ms cancellation fires.
        var stages = new List<InstallStageSpec> { new() { Id = "wait", Name = "Wait", Type = "process", Command = "sleep", Arguments = "30" } };
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));

        // Unlike the capability layer, which reports not_installed, the manager passes the
        // cancellation to the caller as an exception.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => manager.InstallAsync("ai-sandbox", "local", config, stages, ct: cts.Token));

        Assert.Equal(WorkloadLifecycleState.Error, Assert.Single(manager.GetInstances("ai-sandbox")).State);
        // Installing again with the same config must succeed even though the failed instance
        // remains.
        Assert.Equal(WorkloadLifecycleState.Installed, (await manager.InstallAsync("ai-sandbox", "local", config)).State);
    }

    [Fact]
    public async Task CancelledStopLeavesTheInstanceStoppable()
    {
        var manager = Build().Resolve<IWorkloadManager>();
        var instance = await manager.InstallAsync("ai-sandbox", "local", SandboxConfig(TestSupport.FreePort()));
        await manager.StartAsync(instance.InstanceId);

        // The token is already cancelled, so StopAsync must throw before it changes anything,
        // which leaves the instance Running and able to stop normally.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => manager.StopAsync(instance.InstanceId, new CancellationToken(true)));
        Assert.Equal(WorkloadLifecycleState.Running, instance.State);

        await manager.StopAsync(instance.InstanceId);
        Assert.Equal(WorkloadLifecycleState.Stopped, instance.State);
    }

    [Fact]
    public async Task SandboxThatCannotBindItsPortFailsTheHealthGate()
    {
        // Port 0 lets the OS choose a free port, which stays held so the sandbox cannot bind it.
        var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        try
        {
            var manager = Build().Resolve<IWorkloadManager>();
            var instance = await manager.InstallAsync("ai-sandbox", "local", SandboxConfig(((IPEndPoint)taken.LocalEndpoint).Port));

            await manager.StartAsync(instance.InstanceId);

            Assert.Equal(WorkloadLifecycleState.Error, instance.State);
            // The failed health gate also clears ProcessId.
            Assert.StartsWith("Health check failed: process", instance.Error);
            Assert.Null(instance.ProcessId);
        }
        finally
        {
            // Releases the held port even if an assertion fails.
            taken.Stop();
        }
    }

    [Fact]
    public async Task CancellingAStartReachesTheCallerAndIsPersisted()
    {
        var manager = Build().Resolve<IWorkloadManager>();
        var instance = await manager.InstallAsync("ai-sandbox", "local", SandboxConfig(TestSupport.FreePort()));
        // 100 ms falls within the start, and the test expects the cancel to arrive during the
        // health check.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => manager.StartAsync(instance.InstanceId, cts.Token));

        // The cancelled start sets this state and message and stores them, so a reload sees Error.
        Assert.Equal((WorkloadLifecycleState.Error, "Start cancelled during health check"), (instance.State, instance.Error));
        var reloaded = Build().Resolve<IWorkloadManager>();
        await reloaded.LoadAsync();
        Assert.Equal(WorkloadLifecycleState.Error, reloaded.GetInstances().Single(i => i.InstanceId == instance.InstanceId).State);
    }
}
