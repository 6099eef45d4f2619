/*
 * Loads capability specs once, at construction, and drives their workloads through
 * WorkloadManager. Install and start follow the spec order, and start stops at the first workload
 * that does not come up; stop and uninstall go in reverse order. Installs are tracked per
 * capability id in four concurrent maps: the cancellation source, the plan frozen when the install
 * began, the latest progress and the last outcome. Describe folds these maps and the current
 * instances into one status. A failed or cancelled install rolls back every instance it created.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using VELTETRA.Workloads.Hosts;

namespace VELTETRA.Workloads.Capabilities;

/// <summary>
/// Capabilities read from the spec files (*.json) of the knowledge directory beside the program,
/// each made of workloads that WorkloadManager installs, starts, stops and uninstalls in the spec's order.
/// </summary>
public class CapabilityManager : ICapabilityManager
{
    private static readonly JsonSerializerOptions SpecJson = new() { PropertyNameCaseInsensitive = true };

    private readonly IWorkloadManager _workloadManager;
    private readonly IWorkloadHostRegistry _hostRegistry;
    private readonly ILogger<CapabilityManager> _logger;
    private readonly IReadOnlyList<CapabilitySpec> _specs;
    /// <summary>
    /// Holds a capability id only while its install runs; its presence makes Describe report
    /// "installing" and makes a second install throw.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _installs = new();
    private readonly ConcurrentDictionary<string, CapabilityInstallPlan> _activePlans = new();
    private readonly ConcurrentDictionary<string, InstallProgress> _progress = new();
    /// <summary>
    /// Result of the last install attempt; a cancel records IsError = false with "Install
    /// cancelled". It is cleared when the next install starts and by uninstall.
    /// </summary>
    private readonly ConcurrentDictionary<string, (bool IsError, string Message)> _outcomes = new();

    public CapabilityManager(
        IWorkloadManager workloadManager,
        IWorkloadHostRegistry hostRegistry,
        ILogger<CapabilityManager> logger,
        string? specsDirectory = null)
    {
        _workloadManager = workloadManager;
        _hostRegistry = hostRegistry;
        _logger = logger;
        specsDirectory ??= Path.Combine(AppContext.BaseDirectory, "knowledge");
        // Files are read in sorted path order; a missing directory gives no specs, while a file
        // that fails to read or parse throws from the constructor.
        _specs = Directory.Exists(specsDirectory)
            ? Directory.GetFiles(specsDirectory, "*.json").Order()
                .Select(f => JsonSerializer.Deserialize<CapabilitySpec>(File.ReadAllText(f), SpecJson)!)
                .ToList()
            : [];
        _logger.LogInformation("[Capabilities] Loaded {Count} capability spec(s) from {Dir}", _specs.Count, specsDirectory);
    }

    public IReadOnlyList<CapabilitySpec> GetAvailableCapabilities() => _specs;

    /// <summary>
    /// Describe runs for every spec on each call, and only capabilities that are not_installed are
    /// left out.
    /// </summary>
    public IReadOnlyList<CapabilityInstance> GetInstalledCapabilities()
        => _specs.Select(Describe).Where(c => c.Status != "not_installed").ToList();

    public CapabilityInstance? GetCapability(string capabilityId)
        => FindSpec(capabilityId) is { } spec ? Describe(spec) : null;

    public IReadOnlyList<CapabilitySpec> GetCapabilitiesDependingOn(string workloadDefinitionId)
        => _specs.Where(s => s.Workloads.Any(w => w.DefinitionId == workloadDefinitionId)).ToList();

    public CapabilityInstallPlan? GetInstallPlan(string capabilityId)
    {
        if (FindSpec(capabilityId) is not { } spec) return null;

        var plan = new CapabilityInstallPlan { CapabilityId = spec.Id, CapabilityName = spec.Name };
        foreach (var workload in spec.Workloads)
        {
            var definition = _workloadManager.GetDefinitions().FirstOrDefault(d => d.Id == workload.DefinitionId);
            var existing = FindInstance(workload);
            // A workload counts as installed when a matching instance exists that is not in Error,
            // so an Error instance is planned for a new install.
            var step = new WorkloadInstallStep
            {
                WorkloadId = workload.WorkloadId,
                DefinitionId = workload.DefinitionId,
                WorkloadDisplayName = definition?.DisplayName ?? workload.DefinitionId,
                WorkloadDescription = definition?.Description ?? string.Empty,
                Role = workload.Role,
                AlreadyInstalled = existing is { State: not WorkloadLifecycleState.Error },
                Stages = workload.InstallStages.Select(s => new CapabilityInstallStageInfo
                {
                    Id = s.Id, Name = s.Name, Type = s.Type, EstimatedDurationSeconds = s.EstimatedSeconds
                }).ToList()
            };
            step.AlreadyInstalledOnHostId = step.AlreadyInstalled ? existing!.HostId : null;

            // An unknown definition gets one reason and no host checks. Otherwise every connected
            // host is checked, and each failing host adds its missing prerequisites as reasons.
            if (definition is null)
                step.IncompatibilityReasons.Add($"Unknown workload definition {workload.DefinitionId}");
            else
                foreach (var host in _hostRegistry.GetHosts().Where(h => h.State == WorkloadHostState.Connected))
                {
                    // Waits synchronously for each host's prerequisite check, so building a plan
                    // blocks the calling thread until all the checks finish.
                    var check = host.CheckPrerequisitesAsync(definition).GetAwaiter().GetResult();
                    if (check.AllMet) step.CompatibleHostIds.Add(host.Id);
                    else step.IncompatibilityReasons.AddRange(check.Missing.Select(m => $"{host.DisplayName}: {m.Name}"));
                }

            // The host that already holds the workload wins; otherwise it is the first connected
            // host that met all prerequisites. A step with neither becomes a blocker in the form
            // "<workload>: <reasons joined by '; '>".
            step.TargetHostId = step.AlreadyInstalledOnHostId ?? step.CompatibleHostIds.FirstOrDefault();
            step.TargetHostName = step.TargetHostId is null ? null : _hostRegistry.GetHost(step.TargetHostId)?.DisplayName;
            if (step.TargetHostId is null)
                plan.Blockers.Add($"{step.WorkloadDisplayName}: {string.Join("; ", step.IncompatibilityReasons)}");
            plan.Workloads.Add(step);
        }

        // Feasible only when every step has a target host.
        plan.Feasible = plan.Blockers.Count == 0;
        return plan;
    }

    /// <summary>
    /// During an install this returns the plan frozen at its start, so callers see the same targets
    /// and AlreadyInstalled flags that the install loop uses; otherwise it builds a fresh plan.
    /// </summary>
    public CapabilityInstallPlan? GetActivePlan(string capabilityId)
        => _activePlans.TryGetValue(capabilityId, out var plan) ? plan : GetInstallPlan(capabilityId);

    public async Task<CapabilityInstance> InstallAsync(string capabilityId, CancellationToken ct = default)
    {
        var spec = FindSpec(capabilityId) ?? throw new ArgumentException($"Unknown capability: {capabilityId}");
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Only one install per capability can run at a time; a second concurrent call throws
        // without touching the running one.
        if (!_installs.TryAdd(capabilityId, cts))
            throw new InvalidOperationException($"{capabilityId} is already being installed");

        // Instance ids that existed before this attempt; rollback removes only the instances not
        // in this set.
        var before = AllInstances(spec).Select(i => i.InstanceId).ToHashSet();
        _outcomes.TryRemove(capabilityId, out _);
        try
        {
            // The plan's steps are built in spec order, so plan.Workloads[i] is the step for
            // spec.Workloads[i].
            var plan = _activePlans[capabilityId] = GetInstallPlan(capabilityId)!;
            _logger.LogInformation("[Capabilities] Installing {Capability} ({Count} workloads)", capabilityId, spec.Workloads.Count);
            for (var i = 0; i < spec.Workloads.Count; i++)
            {
                var workload = spec.Workloads[i];
                // Steps with a non-Error instance are skipped, and a step with no target host is
                // sent to the local host id.
                if (plan.Workloads[i].AlreadyInstalled) continue;

                var instance = await _workloadManager.InstallAsync(
                    workload.DefinitionId,
                    plan.Workloads[i].TargetHostId ?? LocalWorkloadHost.LocalHostId,
                    ResolveConfig(spec, workload),
                    workload.InstallStages.Count > 0 ? workload.InstallStages : null,
                    p => _progress[capabilityId] = p,
                    cts.Token);
                // An instance that ends in Error is turned into an exception, so the catch below
                // rolls it back.
                if (instance.State == WorkloadLifecycleState.Error)
                    throw new InvalidOperationException($"{workload.WorkloadId}: {instance.Error}");
            }
        }
        catch (Exception ex)
        {
            var cancelled = ex is OperationCanceledException;
            _logger.LogWarning("[Capabilities] Install of {Capability} failed: {Error}", capabilityId, ex.Message);
            // Nothing stays half-installed: remove every instance this attempt made.
            foreach (var instance in AllInstances(spec).Where(i => !before.Contains(i.InstanceId)))
            {
                try { await _workloadManager.UninstallAsync(instance.InstanceId, CancellationToken.None); }
                catch (Exception uninstallEx) { _logger.LogWarning(uninstallEx, "[Capabilities] Rollback of {Workload} failed", instance.WorkloadId); }
            }
            // Cancellation is recorded as a non-error message, so Describe does not report "error"
            // for it; any other failure sets IsError with the exception message.
            _outcomes[capabilityId] = (!cancelled, cancelled ? "Install cancelled" : ex.Message);
            // Rethrows only when the caller's own token was cancelled; a cancel through
            // CancelInstallAsync returns normally with the described state.
            if (cancelled && ct.IsCancellationRequested) throw;
        }
        finally
        {
            _installs.TryRemove(capabilityId, out _);
            _activePlans.TryRemove(capabilityId, out _);
            _progress.TryRemove(capabilityId, out _);
        }

        return Describe(spec);
    }

    public Task CancelInstallAsync(string capabilityId)
    {
        if (_installs.TryGetValue(capabilityId, out var cts))
            cts.Cancel();
        return Task.CompletedTask;
    }

    public async Task<CapabilityInstance> StartAsync(string capabilityId, CancellationToken ct = default)
    {
        var spec = FindSpec(capabilityId) ?? throw new ArgumentException($"Unknown capability: {capabilityId}");
        foreach (var workload in spec.Workloads)
        {
            var instance = FindInstance(workload)
                ?? throw new InvalidOperationException($"{workload.WorkloadId} of {capabilityId} is not installed");
            // Workloads that are already running are skipped. A workload with no instance throws
            // before any later workload is touched, though earlier ones may already have been
            // started.
            if (instance.State == WorkloadLifecycleState.Running) continue;

            // WorkloadManager returns once the workload is healthy (or failed); the next one depends on it.
            await _workloadManager.StartAsync(instance.InstanceId, ct);
            // Checks the same instance object's State after the start returns; any state other
            // than Running ends the loop and leaves later workloads as they are.
            if (instance.State != WorkloadLifecycleState.Running) break;
        }
        return Describe(spec);
    }

    public async Task<CapabilityInstance> StopAsync(string capabilityId, CancellationToken ct = default)
    {
        var spec = FindSpec(capabilityId) ?? throw new ArgumentException($"Unknown capability: {capabilityId}");
        // Runs in reverse spec order, and only Running instances are stopped.
        foreach (var workload in Enumerable.Reverse(spec.Workloads))
        {
            if (FindInstance(workload) is { State: WorkloadLifecycleState.Running } instance)
                await _workloadManager.StopAsync(instance.InstanceId, ct);
        }
        return Describe(spec);
    }

    public async Task UninstallAsync(string capabilityId, CancellationToken ct = default)
    {
        var spec = FindSpec(capabilityId) ?? throw new ArgumentException($"Unknown capability: {capabilityId}");
        // Takes every instance of every workload definition, Error ones included, in reverse
        // order; the list is built before uninstalling changes it.
        foreach (var instance in Enumerable.Reverse(AllInstances(spec).ToList()))
            await _workloadManager.UninstallAsync(instance.InstanceId, ct);
        _outcomes.TryRemove(capabilityId, out _);
    }

    public async Task AutoResumeAsync(CancellationToken ct = default)
    {
        await _workloadManager.LoadAsync();
        foreach (var spec in _specs)
        {
            var instances = spec.Workloads.Select(FindInstance).ToList();
            // Resumes a capability only when every workload has an instance and at least one of
            // them is marked ShouldBeRunning.
            if (instances.Any(i => i is null) || !instances.Any(i => i!.ShouldBeRunning)) continue;

            _logger.LogInformation("[Capabilities] Resuming {Capability}", spec.Id);
            var result = await StartAsync(spec.Id, ct);
            if (result.Status != "running")
                _logger.LogWarning("[Capabilities] {Capability} did not resume: {Error}", spec.Id, result.Error);
        }
    }

    private CapabilitySpec? FindSpec(string capabilityId) => _specs.FirstOrDefault(s => s.Id == capabilityId);

    /// <summary>
    /// Non-Error instances sort first (false before true), so an Error instance is returned only
    /// when no other exists, and null when there is none.
    /// </summary>
    private WorkloadInstance? FindInstance(CapabilityWorkloadSpec workload)
        => _workloadManager.GetInstances(workload.DefinitionId)
            .OrderBy(i => i.State == WorkloadLifecycleState.Error)
            .FirstOrDefault();

    private IEnumerable<WorkloadInstance> AllInstances(CapabilitySpec spec)
        => spec.Workloads.SelectMany(w => _workloadManager.GetInstances(w.DefinitionId));

    /// <summary>The workload's config values with "{workloadId.key}" taken from that other workload's config.</summary>
    private Dictionary<string, string> ResolveConfig(CapabilitySpec spec, CapabilityWorkloadSpec workload)
        => workload.Config.ToDictionary(kv => kv.Key, kv => Regex.Replace(kv.Value, @"\{([\w-]+)\.(\w+)\}", m =>
        {
            var other = spec.Workloads.FirstOrDefault(w => w.WorkloadId == m.Groups[1].Value);
            // Uses the referenced workload's installed instance config when one exists, else its
            // spec config; an unknown workload id or a missing key leaves the placeholder text
            // unchanged. For example, "{db.port}" with db's port = "5432" becomes "5432".
            var values = other is null ? null : FindInstance(other)?.Config.Values ?? other.Config;
            return values?.GetValueOrDefault(m.Groups[2].Value) ?? m.Value;
        }));

    /// <summary>
    /// The capability's state from its workloads': "installing" while an install runs, "error" when one
    /// failed, "running"/"starting"/"stopping" when they all are, "installed"/"stopped" when all are in place.
    /// </summary>
    private CapabilityInstance Describe(CapabilitySpec spec)
    {
        var instances = spec.Workloads.Select(FindInstance).ToList();
        // The entry workload is the first with role "api", else the last one; an empty spec gives
        // -1, and then there is no entry instance.
        var entry = spec.Workloads.FindIndex(w => w.Role == "api") is var api and >= 0 ? api : spec.Workloads.Count - 1;
        var entryInstance = entry >= 0 ? instances[entry] : null;
        var failed = instances.FirstOrDefault(i => i?.State == WorkloadLifecycleState.Error);
        _outcomes.TryGetValue(spec.Id, out var outcome);

        // Checked in this order: a running install, then any Error instance or failed outcome,
        // then any missing instance, then all Running. Next comes the first Starting, Stopping or
        // Installing instance's state in lowercase, then any Stopped or Running instance as
        // "stopped", and otherwise "installed".
        var status = _installs.ContainsKey(spec.Id) ? "installing"
            : failed is not null || outcome.IsError ? "error"
            : instances.Any(i => i is null) ? "not_installed"
            : instances.All(i => i!.State == WorkloadLifecycleState.Running) ? "running"
            : instances.FirstOrDefault(i => i!.State is WorkloadLifecycleState.Starting or WorkloadLifecycleState.Stopping or WorkloadLifecycleState.Installing) is { } busy ? busy.State.ToString().ToLowerInvariant()
            : instances.Any(i => i!.State == WorkloadLifecycleState.Stopped || i.State == WorkloadLifecycleState.Running) ? "stopped"
            : "installed";

        // For "error", the message prefers the failed instance's status message over the
        // outcome's; otherwise a stored outcome message wins over the entry instance's.
        // WorkloadPorts keeps only workloads whose instance has a port.
        return new CapabilityInstance
        {
            CapabilityId = spec.Id,
            HostId = entryInstance?.HostId,
            WorkloadInstanceId = entryInstance?.InstanceId ?? string.Empty,
            Status = status,
            StatusMessage = status == "error" ? failed?.StatusMessage ?? outcome.Message : outcome.Message ?? entryInstance?.StatusMessage,
            Error = failed?.Error ?? (outcome.IsError ? outcome.Message : null),
            InstallProgress = _progress.GetValueOrDefault(spec.Id),
            WorkloadPorts = spec.Workloads.Zip(instances)
                .Where(p => p.Second?.Port is not null)
                .ToDictionary(p => p.First.WorkloadId, p => p.Second!.Port!.Value),
            Port = entryInstance?.Port,
            CanRetry = status == "error"
        };
    }
}
