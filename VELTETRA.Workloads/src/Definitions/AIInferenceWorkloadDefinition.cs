/*
 * Defines the local MLX inference workload in three parts. The host check requires macOS, Arm64
 * and a runnable python3. The install plan creates a virtual environment, installs mlx-lm and
 * downloads the model. The start command runs mlx_lm.server against the downloaded model.
 * GetInstallPlan fills the config with basePath, venvPath, modelsPath, modelLocalDir and modelName
 * first, so manifest templates and a later GetStartCommand on the same config resolve to the same
 * paths.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using VELTETRA.Workloads.Capabilities;
using VELTETRA.Workloads.Paths;
using System.IO;
using VELTETRA.Logging;

namespace VELTETRA.Workloads.Definitions;

/// <summary>
/// MLX LM server workload for local AI inference on Apple Silicon macOS.
/// </summary>
public class AIInferenceWorkloadDefinition : IWorkloadDefinition
{
    public const string DefaultModel = "mlx-community/gpt-oss-20b-MXFP4-Q4";

    public string Id => "ai-inference";
    public string DisplayName => "AI Inference (MLX)";
    public string Description => "Local AI language model inference using Apple MLX framework";

    /// <summary>
    /// Example: with no override, the last segment of DefaultModel is "gpt-oss-20b-MXFP4-Q4",
    /// giving &lt;base&gt;/models/gpt-oss-20b-MXFP4-Q4. That is the folder the fallback download
    /// step targets when modelName is left at its default.
    /// </summary>
    public static string GetAbsoluteModelPath(string? basePathOverride = null)
    {
        var basePath = basePathOverride ?? WorkloadPaths.ForWorkload("ai-inference");
        var modelLocalDir = DefaultModel.Split('/').Last();
        return Path.Combine(basePath, "models", modelLocalDir);
    }

    /// <summary>
    /// Used as HF_HOME by GetStartCommand, so the Hugging Face cache sits inside the workload
    /// folder.
    /// </summary>
    public static string GetSandboxedHfCachePath(string? basePathOverride = null)
        => Path.Combine(basePathOverride ?? WorkloadPaths.ForWorkload("ai-inference"), "hf-cache");

    public WorkloadRequirements Requirements => new()
    {
        MinRamMB = 16384,      // 16 GB — realistic minimum for 20B-param MXFP4
        MinDiskMB = 20000,     // ~12 GB venv + ~11 GB model
        RequiresGpu = true,
        SupportedArchitectures = ["Arm64"],
        SupportedOS = ["macOS"]
    };

    public async Task<PrerequisiteCheckResult> CheckPrerequisitesAsync(HostInfo host, CancellationToken ct = default)
    {
        var missing = new List<string>();

        // Compared with the exact strings that host detection produces, such as "macOS" and
        // "Arm64"; any other spelling counts as missing.
        if (host.OS != "macOS")
            missing.Add($"Requires macOS, found {host.OS}");

        if (host.Architecture != "Arm64")
            missing.Add($"Requires Apple Silicon (arm64), found {host.Architecture}");

        // Check for python3
        try
        {
            var psi = new ProcessStartInfo("python3", "--version")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // If Process.Start returns null, nothing is recorded and python3 is treated as
            // present. A start failure or a non-zero exit code adds the message.
            using var process = Process.Start(psi);
            if (process != null)
            {
                await process.WaitForExitAsync(ct);
                if (process.ExitCode != 0)
                    missing.Add("Python 3 not found. Install via: xcode-select --install or brew install python3");
            }
        }
        catch
        {
            // Also reached when ct is cancelled during the wait, because the catch takes every
            // exception, so cancellation reports Python as missing instead of propagating.
            missing.Add("Python 3 not found. Install via: xcode-select --install or brew install python3");
        }

        // Every failing check is kept; a host reporting Linux and X64 gets both the OS and the
        // architecture messages, joined with "; ".
        return new PrerequisiteCheckResult
        {
            Satisfied = missing.Count == 0,
            MissingPrerequisites = missing,
            Message = missing.Count > 0 ? string.Join("; ", missing) : "All prerequisites met"
        };
    }

    public InstallPlan GetInstallPlan(HostInfo host, WorkloadInstanceConfig config, List<InstallStageSpec>? specStages = null)
    {
        var basePath = GetBasePath(config);
        var venvPath = Path.Combine(basePath, "venv");
        var modelsPath = Path.Combine(basePath, "models");
        // A modelName in the config overrides DefaultModel. Only its last '/' segment names the
        // local folder, so "org/name" downloads into models/name.
        var modelName = config.Values.GetValueOrDefault("modelName", DefaultModel);
        var modelLocalDir = modelName.Split('/').Last();

        // Ensure basePath and other computed values are stored in config for later retrieval
        config.Values["basePath"] = basePath;
        // These writes come before template resolution, so manifest placeholders like {venvPath}
        // can find them, and they stay in the config for GetStartCommand.
        config.Values["venvPath"] = venvPath;
        config.Values["modelsPath"] = modelsPath;
        config.Values["modelLocalDir"] = modelLocalDir;
        config.Values["modelName"] = modelName;

        // Manifest stages replace the built-in plan entirely; the hardcoded steps below are used
        // only when no stages are given.
        if (specStages is { Count: > 0 })
            return BuildFromSpecStages(specStages, config);

        // Fallback: hardcoded plan (used if manifest not available)
        return new InstallPlan
        {
            Steps = new List<InstallStep>
            {
                new()
                {
                    // The steps depend on their order: pip and hf are run from the venv that this
                    // first step creates.
                    Id = "create-venv",
                    Type = "preparation",
                    Name = "Set up the landing zone",
                    Description = "Creating isolated Python virtual environment for MLX",
                    Command = "python3",
                    Arguments = $"-m venv {venvPath}",
                    EstimatedDurationSeconds = 10
                },
                new()
                {
                    Id = "install-mlx",
                    Type = "installation",
                    Name = "Install framework",
                    Description = "Installing mlx-lm package and dependencies",
                    Command = Path.Combine(venvPath, "bin", "pip"),
                    Arguments = "install mlx-lm",
                    EstimatedDurationSeconds = 60
                },
                new()
                {
                    Id = "download-model",
                    Type = "download",
                    Name = "Download AI model",
                    Description = $"Downloading {modelName} (~11 GB)",
                    Command = Path.Combine(venvPath, "bin", "hf"),
                    Arguments = $"download {modelName} --local-dir {Path.Combine(modelsPath, modelLocalDir)}",
                    StreamOutput = true,
                    EstimatedDurationSeconds = 1800
                }
            }
        };
    }

    private static InstallPlan BuildFromSpecStages(List<InstallStageSpec> stages, WorkloadInstanceConfig config)
    {
        // Id and Type are copied as-is. Name, Description and Command are always resolved.
        // Arguments, ComponentId, TargetPath and DownloadHints stay null when absent.
        return new InstallPlan
        {
            Steps = stages.Select(stage => new InstallStep
            {
                Id = stage.Id,
                Name = ResolveTemplate(stage.Name, config),
                Description = ResolveTemplate(stage.Description, config),
                Type = stage.Type,
                Command = ResolveTemplate(stage.Command, config),
                Arguments = stage.Arguments != null ? ResolveTemplate(stage.Arguments, config) : null,
                StreamOutput = stage.StreamProgress,
                EstimatedDurationSeconds = stage.EstimatedSeconds,
                ComponentId = stage.ComponentId != null ? ResolveTemplate(stage.ComponentId, config) : null,
                TargetPath = stage.TargetPath != null ? ResolveTemplate(stage.TargetPath, config) : null,
                DownloadHints = stage.DownloadHints?.ToDictionary(
                    kv => kv.Key,
                    kv => ResolveTemplate(kv.Value, config))
            }).ToList()
        };
    }

    private static string ResolveTemplate(string template, WorkloadInstanceConfig config)
    {
        // Replaces each {word} with the config value for that key and leaves unknown keys literal.
        // Example: "{venvPath}/bin/pip" with venvPath "/w/venv" becomes "/w/venv/bin/pip", while
        // "{missing}" is left unchanged.
        return Regex.Replace(template, @"\{(\w+)\}", match =>
        {
            var key = match.Groups[1].Value;
            return config.Values.TryGetValue(key, out var val) ? val : match.Value;
        });
    }

    public StartCommand GetStartCommand(HostInfo host, WorkloadInstanceConfig config)
    {
        var basePath = GetBasePath(config);
        // Each value falls back to the same default GetInstallPlan would compute, so starting also
        // works on a config that the plan never filled.
        var venvPath = config.Values.GetValueOrDefault("venvPath", Path.Combine(basePath, "venv"));
        var modelsPath = config.Values.GetValueOrDefault("modelsPath", Path.Combine(basePath, "models"));
        var modelLocalDir = config.Values.GetValueOrDefault("modelLocalDir", DefaultModel.Split('/').Last());
        var port = config.Values.GetValueOrDefault("port", "8880");

        // Always use absolute path
        var hfHome = GetSandboxedHfCachePath(basePath);

        // Pre-create the hub dir so huggingface_hub can write snapshot locks on first run
        Directory.CreateDirectory(Path.Combine(hfHome, "hub"));

        // The offline flags stop the Hugging Face libraries from fetching over the network, so the
        // model must already be in models/<modelLocalDir>. PYTHONUNBUFFERED makes the server's
        // output appear as it is written.
        return new StartCommand
        {
            Executable = Path.Combine(venvPath, "bin", "python"),
            Arguments = new[] { "-m", "mlx_lm.server", "--model", Path.Combine(modelsPath, modelLocalDir), "--port", port, "--host", "127.0.0.1" },
            EnvironmentVariables = new Dictionary<string, string>
            {
                ["HF_HOME"] = hfHome,
                ["HF_HUB_OFFLINE"] = "1",
                ["TRANSFORMERS_OFFLINE"] = "1",
                ["PYTHONUNBUFFERED"] = "1"
            }
        };
    }

    public HealthCheckSpec GetHealthCheck()
    {
        return new HealthCheckSpec
        {
            Path = "/v1/models",
            ExpectedStatusCode = 200,
            IntervalSeconds = 30,
            TimeoutSeconds = 5
        };
    }

    /// <summary>
    /// Shared by the plan and start methods, so both honour a basePath already in the config.
    /// </summary>
    private static string GetBasePath(WorkloadInstanceConfig config)
    {
        return config.Values.GetValueOrDefault("basePath", WorkloadPaths.ForWorkload("ai-inference"));
    }
}
