/*
 * Describes the sandbox workload, which needs nothing from the host. Its install plan copies the
 * manifest stages unchanged. Its start command launches a bundled executable, falls back to a
 * development build, and passes the port both as an argument and as an environment variable.
 * GetInstallPlan also records basePath in the config as a side effect.
 */
using VELTETRA.Workloads.Paths;

namespace VELTETRA.Workloads.Definitions;

/// <summary>
/// AI Sandbox workload definition for the Personal agent execution surface.
/// </summary>
public class AISandboxWorkloadDefinition : IWorkloadDefinition
{
    public string Id => "ai-sandbox";
    public string DisplayName => "AI Sandbox";
    public string Description => "Sandboxed bash + HTTP execution surface for the Personal agent";

    public WorkloadRequirements Requirements => new()
    {
        MinRamMB = 0,           // Lightweight execution surface
        MinDiskMB = 50           // Binary only (w:true in manifest)
    };

    /// <summary>
    /// Always satisfied; the host is not examined.
    /// </summary>
    public PrerequisiteCheckResult CheckPrerequisites(HostInfo host)
    {
        return new PrerequisiteCheckResult { Satisfied = true };
    }

    public Task<PrerequisiteCheckResult> CheckPrerequisitesAsync(HostInfo host, CancellationToken ct = default)
    {
        return Task.FromResult(CheckPrerequisites(host));
    }

    public InstallPlan GetInstallPlan(HostInfo host, WorkloadInstanceConfig config, List<Capabilities.InstallStageSpec>? specStages = null)
    {
        // A basePath already in the config is kept; otherwise the "ai-sandbox" default is stored.
        var basePath = config.Values.GetValueOrDefault("basePath",
            WorkloadPaths.ForWorkload(Id));
        config.Values["basePath"] = basePath;

        if (specStages is not null && specStages.Count > 0)
        {
            // Stages are copied verbatim, and no {key} placeholders are substituted.
            return new InstallPlan
            {
                Steps = specStages.Select(stage => new InstallStep
                {
                    Id = stage.Id,
                    Name = stage.Name,
                    Description = stage.Description,
                    Type = stage.Type,
                    Command = stage.Command,
                    Arguments = stage.Arguments,
                    StreamOutput = stage.StreamProgress,
                    EstimatedDurationSeconds = stage.EstimatedSeconds,
                    ComponentId = stage.ComponentId,
                    TargetPath = stage.TargetPath,
                    DownloadHints = stage.DownloadHints
                }).ToList()
            };
        }

        // No stages means an empty plan.
        return new InstallPlan();
    }

    public StartCommand GetStartCommand(HostInfo host, WorkloadInstanceConfig config)
    {
        var currentDir = AppDomain.CurrentDomain.BaseDirectory;
        var apiExePath = Path.Combine(
            Path.Combine(currentDir, "capabilities", "ai-sandbox"),
            "VELTETRA.Capabilities.AI.Sandbox"
        );

        if (!File.Exists(apiExePath))
        {
            // Used only when this file exists; otherwise the packaged path is returned even if it
            // is absent.
            var devPath = Path.Combine(currentDir, "..", "..", "..", "..", "Capabilities", "AI", "VELTETRA.Capabilities.AI.Sandbox", "bin", "Debug", "net10.0", "VELTETRA.Capabilities.AI.Sandbox");
            var fullDevPath = Path.GetFullPath(devPath);
            if (File.Exists(fullDevPath)) apiExePath = fullDevPath;
        }

        // The same value, 8882 unless configured, goes to the first argument and to
        // VELTETRA_SANDBOX_PORT, so the two always match. The API workload reads its own
        // sandboxPort key, which is configured separately from this one.
        var port = config.Values.GetValueOrDefault("port", "8882");
        return new StartCommand
        {
            Executable = apiExePath,
            Arguments = new[] { port },
            EnvironmentVariables = new Dictionary<string, string> { ["VELTETRA_SANDBOX_PORT"] = port }
        };
    }

    public HealthCheckSpec GetHealthCheck()
    {
        return new HealthCheckSpec
        {
            Path = "/health",
            ExpectedStatusCode = 200,
            IntervalSeconds = 30,
            TimeoutSeconds = 5
        };
    }
}
