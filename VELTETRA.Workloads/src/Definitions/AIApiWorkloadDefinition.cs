/*
 * Describes how to install, start and health-check the AI API server workload. The install plan
 * copies the manifest's stages unchanged. The start command points at a bundled executable and
 * falls back to a development build if that file is missing. Ports of the child workloads reach
 * the process through environment variables. GetInstallPlan also writes basePath into the config
 * it is given, so later calls on that same config see it.
 */
namespace VELTETRA.Workloads.Definitions;

/// <summary>
/// Custom API server for ALL AI capability workloads (inference, chat, sandbox).
/// The port is taken from the workload config and passed as the first argument.
/// </summary>
public class AIApiWorkloadDefinition : IWorkloadDefinition
{
    public string Id => "ai-api";
    public string DisplayName => "AI Capability API";
    public string Description => "Custom API server for the AI Assistant capability";

    public WorkloadRequirements Requirements => new()
    {
        MinRamMB = 0,  // Lightweight API server
        MinDiskMB = 50  // Binary only (w:true in manifest)
    };

    /// <summary>
    /// Always satisfied; the host is not inspected at all.
    /// </summary>
    public PrerequisiteCheckResult CheckPrerequisites(HostInfo host)
    {
        // API needs .NET 10 runtime (installed automatically with app)
        return new PrerequisiteCheckResult { Satisfied = true };
    }

    public Task<PrerequisiteCheckResult> CheckPrerequisitesAsync(HostInfo host, CancellationToken ct = default)
    {
        return Task.FromResult(CheckPrerequisites(host));
    }

    public InstallPlan GetInstallPlan(HostInfo host, WorkloadInstanceConfig config, List<Capabilities.InstallStageSpec>? specStages = null)
    {
        // A basePath already in the config wins; otherwise the per-workload default for "ai-api"
        // is used and written back into the config.
        var basePath = config.Values.GetValueOrDefault("basePath",
            Paths.WorkloadPaths.ForWorkload(Id));
        config.Values["basePath"] = basePath;

        if (specStages is not null && specStages.Count > 0)
        {
            // Stage fields are copied verbatim, so placeholders such as {basePath} are not
            // substituted here, unlike in the inference definition.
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

        // With no manifest stages the plan has no steps.
        return new InstallPlan();
    }

    public StartCommand GetStartCommand(HostInfo host, WorkloadInstanceConfig config)
    {
        // Look for API binary relative to the application base directory
        var currentDir = AppDomain.CurrentDomain.BaseDirectory;
        var apiExePath = Path.Combine(
            Path.Combine(currentDir, "capabilities", "ai-api"),
            "VELTETRA.Capabilities.AI.API"
        );

        // In dev mode, also check bin/Debug path (relative to project root)
        if (!File.Exists(apiExePath))
        {
            // Four directory levels up from the base directory. It is only taken when this file
            // exists; otherwise the packaged path is returned even if it is missing.
            var devPath = Path.Combine(currentDir, "..", "..", "..", "..", "Capabilities", "AI", "VELTETRA.Capabilities.AI.API", "bin", "Debug", "net10.0", "VELTETRA.Capabilities.AI.API");
            var fullDevPath = Path.GetFullPath(devPath);
            if (File.Exists(fullDevPath))
            {
                apiExePath = fullDevPath;
            }
        }

        // The port is passed as the sole argument, with 8881 used when the config has none.
        var port = config.Values.GetValueOrDefault("port", "8881");

        // Child ports are forwarded only when the config holds inferencePort or sandboxPort; a
        // missing key produces no variable at all.
        var environmentVariables = new Dictionary<string, string>();
        // Pass child workload ports / env hints for unified capability API wiring.
        if (config.Values.TryGetValue("inferencePort", out var inferencePort))
            environmentVariables["VELTETRA_INFERENCE_PORT"] = inferencePort;
        if (config.Values.TryGetValue("sandboxPort", out var sandboxPort))
            environmentVariables["VELTETRA_SANDBOX_PORT"] = sandboxPort;
        // Built with no override, so this is always the default model folder under the default
        // ai-inference base path, whatever modelName or basePath the inference workload's own
        // config holds.
        environmentVariables["VELTETRA_MODEL_ID"] = AIInferenceWorkloadDefinition.GetAbsoluteModelPath();
        environmentVariables["VELTETRA_REASONING"] = "low";

        return new StartCommand
        {
            Executable = apiExePath,
            Arguments = new[] { port },
            EnvironmentVariables = environmentVariables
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
