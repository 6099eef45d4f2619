/*
 * Covers the capability layer on top of the workload manager: planning the built-in assistant
 * capability, refusing it on Linux, and running a one-workload sandbox capability through install,
 * start, resume, stop, uninstall and a cancelled install. BuildWith writes a spec to a JSON file
 * under the temp folder and registers a CapabilityManager that reads specs from that folder. Every
 * container in one test shares the same temp databases, so a container built later sees what an
 * earlier one stored.
 */
using System.Net;
using System.Text.Json;
using Autofac;
using VELTETRA.Workloads;
using VELTETRA.Workloads.Capabilities;
using VELTETRA.Workloads.Paths;

namespace VELTETRA.Tests.Workloads;

[Collection(WorkloadsCollection.Name)]
public class CapabilityManagerTests : WorkloadTestKit
{
    /// <summary>
    /// The folder the sandbox workload is given as basePath; tests expect uninstalling or
    /// cancelling to remove it completely.
    /// </summary>
    private string BasePath => Path.Combine(Temp, "workloads", "ai-sandbox");

    /// <summary>
    /// Any install stages passed in are added to the sandbox workload's own install, in the order
    /// given.
    /// </summary>
    private CapabilitySpec SandboxCapability(int port, params InstallStageSpec[] stages) => new()
    {
        Id = "sandbox-only",
        Name = "Sandbox",
        Workloads =
        [
            new()
            {
                WorkloadId = "ai-sandbox", DefinitionId = "ai-sandbox", Role = "sandbox",
                Config = { ["basePath"] = BasePath, ["port"] = port.ToString() },
                InstallStages = [.. stages]
            }
        ]
    };

    /// <summary>
    /// Both calls in one test rewrite the same spec file, so a second container reads the same
    /// capability.
    /// </summary>
    private IContainer BuildWith(CapabilitySpec spec)
    {
        var dir = Path.Combine(Temp, "specs");
        Directory.CreateDirectory(dir);
        // The file is named after the spec Id and written with the web JSON options.
        File.WriteAllText(Path.Combine(dir, spec.Id + ".json"), JsonSerializer.Serialize(spec, JsonSerializerOptions.Web));
        // Registered after WorkloadModule, so Autofac hands out this singleton for
        // ICapabilityManager, and it reads specs from dir.
        return Build(b => b.RegisterType<CapabilityManager>().As<ICapabilityManager>().SingleInstance()
            .WithParameter("specsDirectory", dir));
    }

    [Fact]
    public void TheShippedAssistantSpecPlansItsThreeWorkloadsWithInferenceBlockedOnLinux()
    {
        // No override is given, so the manager reads the specs that WorkloadModule itself
        // configures.
        var capabilities = Build().Resolve<ICapabilityManager>();

        var plan = capabilities.GetInstallPlan("ai-assistant")!;

        Assert.Equal(["ai-inference", "ai-sandbox", "ai-api"], plan.Workloads.Select(w => w.DefinitionId));
        // Workloads[1] is ai-sandbox, which the plan allows only on the host "local".
        Assert.Equal(["local"], plan.Workloads[1].CompatibleHostIds);
        Assert.Equal(["ai-assistant"], capabilities.GetCapabilitiesDependingOn("ai-sandbox").Select(s => s.Id));
        // Whether the plan is feasible depends on the OS, so the blocker checks run only on Linux.
        if (!OperatingSystem.IsLinux()) return;
        Assert.False(plan.Feasible);
        Assert.Contains("Requires macOS, found Linux", Assert.Single(plan.Blockers));
    }

    [Fact]
    public async Task InstallingTheAssistantOnLinuxEndsInTheInferenceRefusalAndLeavesNothing()
    {
        if (!OperatingSystem.IsLinux()) return;
        var container = Build();
        var capabilities = container.Resolve<ICapabilityManager>();

        // The refusal comes back as a result with status "error", not as an exception.
        var result = await capabilities.InstallAsync("ai-assistant");

        Assert.Equal("error", result.Status);
        // The error is prefixed with the workload id, here "ai-inference: ".
        Assert.StartsWith("ai-inference: Requires macOS, found Linux", result.Error);
        Assert.Equal(result.Error, capabilities.GetCapability("ai-assistant")!.Error);
        // A failed install leaves no workload instance and no folder for ai-inference.
        Assert.Empty(container.Resolve<IWorkloadManager>().GetInstances());
        Assert.False(Directory.Exists(WorkloadPaths.ForWorkload("ai-inference")));
    }

    [Fact]
    public async Task SandboxCapabilityInstallsStartsResumesAfterRestartStopsAndUninstalls()
    {
        var port = TestSupport.FreePort();
        var spec = SandboxCapability(port);
        var first = BuildWith(spec);
        var capabilities = first.Resolve<ICapabilityManager>();

        Assert.Equal("installed", (await capabilities.InstallAsync(spec.Id)).Status);
        var started = await capabilities.StartAsync(spec.Id);
        Assert.Equal(("running", port, port), (started.Status, started.Port, started.WorkloadPorts["ai-sandbox"]));
        // Shutting down the first container's workloads before building a second one over the same
        // databases makes AutoResumeAsync start the capability again.
        await first.Resolve<IWorkloadManager>().ShutdownAllAsync();

        var resumed = BuildWith(spec).Resolve<ICapabilityManager>();
        await resumed.AutoResumeAsync();
        Assert.Equal(("running", port), (resumed.GetCapability(spec.Id)!.Status, resumed.GetCapability(spec.Id)!.Port));
        using (var http = new HttpClient())
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync($"http://127.0.0.1:{port}/health")).StatusCode);

        Assert.Equal("stopped", (await resumed.StopAsync(spec.Id)).Status);
        await resumed.UninstallAsync(spec.Id);
        Assert.Equal("not_installed", resumed.GetCapability(spec.Id)!.Status);
        Assert.Empty(resumed.GetInstalledCapabilities());
        Assert.False(Directory.Exists(BasePath));
    }

    [Fact]
    public async Task CancellingAnInstallEndsItsRunningStepAndRemovesWhatItMade()
    {
        // The first stage creates a file named prepared in the sandbox's base folder, and the
        // second sleeps 60 s, so a cancel lands while a step is running.
        var spec = SandboxCapability(TestSupport.FreePort(),
            new InstallStageSpec { Id = "prepare", Name = "Prepare", Type = "process", Command = "sh", Arguments = "-c \"touch prepared\"" },
            new InstallStageSpec { Id = "fetch", Name = "Fetch", Type = "process", Command = "sh", Arguments = "-c \"sleep 60\"" });
        var container = BuildWith(spec);
        var capabilities = container.Resolve<ICapabilityManager>();

        // Not awaited, so the loop below can watch the install while it runs.
        var install = capabilities.InstallAsync(spec.Id);
        // Polls at most 200 times at 25 ms, about 5 s, until the reported stage is fetch.
        for (var i = 0; i < 200 && capabilities.GetCapability(spec.Id)!.InstallProgress?.StageId != "fetch"; i++)
            await Task.Delay(25);
        Assert.Equal("installing", capabilities.GetCapability(spec.Id)!.Status);
        Assert.True(File.Exists(Path.Combine(BasePath, "prepared")));
        await capabilities.CancelInstallAsync(spec.Id);
        // The 10 s limit is far below the 60 s sleep, so finishing in time shows that cancelling
        // ended the running process.
        var result = await install.WaitAsync(TimeSpan.FromSeconds(10));

        // A cancelled capability install reports not_installed with a message, not an error
        // status.
        Assert.Equal(("not_installed", "Install cancelled"), (result.Status, result.StatusMessage));
        Assert.Empty(container.Resolve<IWorkloadManager>().GetInstances());
        Assert.False(Directory.Exists(BasePath));
    }
}
