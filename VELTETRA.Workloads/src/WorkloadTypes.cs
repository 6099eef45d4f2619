/*
 * Holds plain data types passed between the code that installs, starts and monitors workloads.
 * They describe what a workload needs from a host, the steps of an install plan and the progress
 * through them, and the outcomes of install, start, prerequisite and health checks. They also
 * carry host details, per-instance settings and the command used to launch a process. The types
 * carry only properties and defaults, with no logic.
 */
using System.Collections.Generic;

namespace VELTETRA.Workloads;

public class WorkloadRequirements
{
    public long MinRamMB { get; set; }
    public long MinDiskMB { get; set; }
    public bool RequiresGpu { get; set; }
    /// <summary>
    /// The two arrays and several strings in these classes have no initializer, so they are null
    /// until set; callers must not assume empty values.
    /// </summary>
    public string[] SupportedArchitectures { get; set; }
    public string[] SupportedOS { get; set; }
}

public class InstallPlan
{
    public List<InstallStep> Steps { get; set; } = [];
}

public class InstallProgress
{
    public string WorkloadId { get; set; }
    /// <summary>
    /// StepName starts empty, while the other strings in this class start null.
    /// </summary>
    public string StepName { get; set; } = "";
    public string StageId { get; set; }
    public string StageType { get; set; }
    public int CurrentStep { get; set; }
    public int TotalSteps { get; set; }
    /// <summary>
    /// The nullable numbers allow progress with no known percentage or byte count, kept apart from
    /// a real zero.
    /// </summary>
    public int? PercentComplete { get; set; }
    public long? BytesDownloaded { get; set; }
    public long? TotalBytes { get; set; }
    public string Speed { get; set; }
    public string TimeRemaining { get; set; }
    public string Message { get; set; }
}

public class InstallResult
{
    public bool Success { get; set; }
    public string Error { get; set; }
}

public class StartResult
{
    public bool Success { get; set; }
    public int? ProcessId { get; set; }
    public int? Port { get; set; }
    public string Error { get; set; }
}

public class HealthCheckSpec
{
    /// <summary>
    /// By default the check requests /health and expects HTTP 200, every 30 seconds with a 5 second
    /// timeout.
    /// </summary>
    public string Path { get; set; } = "/health";
    public int ExpectedStatusCode { get; set; } = 200;
    public int IntervalSeconds { get; set; } = 30;
    public int TimeoutSeconds { get; set; } = 5;
}

public class PrerequisiteCheckResult
{
    public bool Satisfied { get; set; }
    /// <summary>
    /// The list starts empty, so entries can be added without creating it first.
    /// </summary>
    public List<string> MissingPrerequisites { get; set; } = [];
    public string Message { get; set; }
}

public class WorkloadHealthResult
{
    public bool Healthy { get; set; }
    public string FailureReason { get; set; }
    public int? ExitCode { get; set; }
    public IReadOnlyList<string> RecentStderr { get; set; } = [];
}

public class HostInfo
{
    public string Hostname { get; set; } = string.Empty;
    public string OS { get; set; } = string.Empty;
    public string Architecture { get; set; } = string.Empty;
    public long AvailableRamMB { get; set; }
    public bool HasGpu { get; set; }
    public string? GpuDescription { get; set; }
}

public class WorkloadInstanceConfig
{
    public Dictionary<string, string> Values { get; set; } = new();
}

public class StartCommand
{
    public string Executable { get; set; } = string.Empty;
    public string[] Arguments { get; set; } = [];
    public Dictionary<string, string> EnvironmentVariables { get; set; } = new();
}

public class InstallStep
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    /// <summary>
    /// Arguments here is one optional string, whereas StartCommand.Arguments is an array.
    /// </summary>
    public string? Arguments { get; set; }
    public bool StreamOutput { get; set; }
    public int EstimatedDurationSeconds { get; set; }
    public string? ComponentId { get; set; }
    public string? TargetPath { get; set; }
    public Dictionary<string, string>? DownloadHints { get; set; }
}

public class HostPrerequisiteCheckResult
{
    public bool AllMet { get; set; }
    public List<MissingPrerequisite> Missing { get; set; } = [];
}

public class MissingPrerequisite
{
    public string Name { get; set; } = string.Empty;
    /// <summary>True when VELTETRA can install it itself (`install-prerequisites`).</summary>
    public bool BuiltIn { get; set; }
    public string? BuiltInTool { get; set; }
}
