using System.Collections.Generic;

namespace VELTETRA.Workloads;

public class WorkloadRequirements
{
    public long MinRamMB { get; set; }
    public long MinDiskMB { get; set; }
    public bool RequiresGpu { get; set; }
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
    public string StepName { get; set; } = "";
    public string StageId { get; set; }
    public string StageType { get; set; }
    public int CurrentStep { get; set; }
    public int TotalSteps { get; set; }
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
    public string Path { get; set; } = "/health";
    public int ExpectedStatusCode { get; set; } = 200;
    public int IntervalSeconds { get; set; } = 30;
    public int TimeoutSeconds { get; set; } = 5;
}

public class PrerequisiteCheckResult
{
    public bool Satisfied { get; set; }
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
