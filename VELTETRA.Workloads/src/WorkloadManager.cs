/*
 * Keeps an in-memory map of workload instances keyed by instance id and moves each one through
 * install, start, stop and uninstall by handing the real work to a host taken from the host
 * registry. After each step that changes an instance's lifecycle state, the instance is written to
 * the instance repository, and the optional progress notifier is told about the change. LoadAsync
 * is meant to run once at boot: it rebuilds the map from stored rows, drops rows caught
 * mid-transition and turns Running rows into Stopped ones. Storage and credential failures are
 * logged rather than thrown, so they do not block a lifecycle operation. ShutdownAllAsync stops
 * live processes but leaves their rows Running, and that is what the next LoadAsync reads as
 * intent to restart.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using VELTETRA.Persistence.Encrypted.Host.Entities;
using VELTETRA.Persistence.Encrypted.Host.Repositories;
using Microsoft.Extensions.Logging;
using VELTETRA.Workloads.Capabilities;
using VELTETRA.Workloads.Paths;

namespace VELTETRA.Workloads;

public class WorkloadManager : IWorkloadManager
{
    /// <summary>
    /// Fixed when the manager is built; every lookup uses FirstOrDefault on Id, so if two
    /// definitions share an Id, the first one wins.
    /// </summary>
    private readonly IReadOnlyList<IWorkloadDefinition> _definitions;
    private readonly IWorkloadHostRegistry _hostRegistry;
    private readonly IWorkloadInstanceRepository _instanceRepository;
    /// <summary>
    /// Null means state changes and progress are not pushed anywhere; every call site uses ?. on
    /// this field.
    /// </summary>
    private readonly IProgressNotifier? _progressNotifier;
    /// <summary>
    /// Null turns off credential provisioning on install and start, and revocation on uninstall.
    /// </summary>
    private readonly IWorkloadCredentialProvisioner? _credentialProvisioner;
    private readonly ILogger<WorkloadManager> _logger;
    /// <summary>
    /// Holds every instance known since LoadAsync or a later install, keyed by InstanceId.
    /// InstallAsync also locks on this object, so its duplicate check and its insert act as one
    /// step.
    /// </summary>
    private readonly ConcurrentDictionary<string, WorkloadInstance> _instances = new();
    /// <summary>
    /// Stays 0 until the first LoadAsync; Interlocked.Exchange sets it to 1, and every later call
    /// then returns without loading again.
    /// </summary>
    private int _loaded;

    public WorkloadManager(
        IEnumerable<IWorkloadDefinition> definitions,
        IWorkloadHostRegistry hostRegistry,
        IWorkloadInstanceRepository instanceRepository,
        ILogger<WorkloadManager> logger,
        IProgressNotifier? progressNotifier = null,
        IWorkloadCredentialProvisioner? credentialProvisioner = null)
    {
        // Makes a list from the sequence once, so each later lookup walks a fixed list and does
        // not re-run a lazy enumerable.
        _definitions = definitions.ToList();
        _hostRegistry = hostRegistry;
        _instanceRepository = instanceRepository;
        _logger = logger;
        _progressNotifier = progressNotifier;
        _credentialProvisioner = credentialProvisioner;
    }

    /// <summary>
    /// The path depends only on the workload id, so every instance of the same workload points at
    /// the same identity file.
    /// </summary>
    public static string IdentityFilePath(string workloadId) => WorkloadPaths.IdentityFile(workloadId);

    public IReadOnlyList<IWorkloadDefinition> GetDefinitions() => _definitions;

    /// <summary>
    /// Returns a copied list, so callers can walk it while other calls add or remove instances.
    /// </summary>
    public IReadOnlyList<WorkloadInstance> GetInstances() => _instances.Values.ToList();

    public IReadOnlyList<WorkloadInstance> GetInstances(string workloadId)
        => _instances.Values.Where(i => i.WorkloadId == workloadId).ToList();

    /// <summary>
    /// Returns null for an unknown id; the lifecycle methods below turn that null into an
    /// ArgumentException.
    /// </summary>
    public WorkloadInstance? GetInstance(string instanceId)
        => _instances.TryGetValue(instanceId, out var inst) ? inst : null;

    public async Task<WorkloadInstance> InstallAsync(
        string workloadId,
        string hostId,
        Dictionary<string, string>? configOverrides = null,
        List<InstallStageSpec>? installStages = null,
        Action<InstallProgress>? onProgress = null,
        CancellationToken ct = default)
    {
        // An unknown workload or host throws here, before any instance is created or stored.
        var definition = _definitions.FirstOrDefault(d => d.Id == workloadId)
            ?? throw new ArgumentException($"Unknown workload: {workloadId}");

        var host = _hostRegistry.GetHost(hostId)
            ?? throw new ArgumentException($"Unknown host: {hostId}");

        WorkloadInstance instance;
        // ConcurrentDictionary makes single operations atomic, but not this check followed by an
        // insert; the lock stops two InstallAsync calls for the same workload and host from both
        // passing the check.
        lock (_instances)
        {
            // An earlier instance in Error or NotInstalled does not block a new install. The old
            // record stays in the map beside the new one, so two instances of the pair can then be
            // listed.
            var existing = _instances.Values.FirstOrDefault(i =>
                i.WorkloadId == workloadId && i.HostId == hostId &&
                i.State is not (WorkloadLifecycleState.Error or WorkloadLifecycleState.NotInstalled));
            if (existing is not null)
                throw new InvalidOperationException($"{workloadId} is already installed on {hostId}");

            _logger.LogInformation("[Workloads] Installing {Workload} on {Host}", workloadId, hostId);

            // The new instance starts in Installing and uses the caller's overrides, or an empty
            // dictionary when none are given. It is added to the map before any await, so
            // GetInstance can see it while the install runs.
            instance = new WorkloadInstance
            {
                WorkloadId = workloadId,
                HostId = hostId,
                State = WorkloadLifecycleState.Installing,
                StatusMessage = "Checking prerequisites...",
                Config = new WorkloadInstanceConfig { Values = configOverrides ?? [] }
            };
            _instances[instance.InstanceId] = instance;
        }
        // The returned task is not awaited, so a slow or failing notifier does not delay or fail
        // the install.
        _progressNotifier?.NotifyStateChangedAsync(workloadId, "installing", "Checking prerequisites...");

        // The host calls this for each step. It updates the instance only in memory; nothing is
        // persisted until the install ends. The notifier gets the current state in lower case,
        // such as "installing", and then the caller's callback runs.
        void OnProgress(InstallProgress progress)
        {
            instance.InstallProgress = progress;
            instance.StatusMessage = progress.Message ?? progress.StepName;
            instance.UpdatedAt = DateTime.UtcNow;
            _progressNotifier?.NotifyProgressAsync(workloadId, progress, instance.State.ToString().ToLowerInvariant());
            onProgress?.Invoke(progress);
        }

        try
        {
            // When prerequisites are missing, the instance is marked Error without throwing, and
            // it is still persisted by the code after the try block.
            var prereqResult = await host.CheckPrerequisitesAsync(definition, ct);
            if (!prereqResult.AllMet)
            {
                instance.State = WorkloadLifecycleState.Error;
                // Built-in tools get a hint about how to install them. For example, a missing
                // built-in tool git and a missing item foo give "git (run `install-prerequisites`
                // to install); foo".
                instance.Error = string.Join("; ", prereqResult.Missing.Select(m =>
                    m.BuiltIn
                        ? $"{m.BuiltInTool} (run `install-prerequisites` to install)"
                        : m.Name));
                instance.StatusMessage = "Missing prerequisites";
                _progressNotifier?.NotifyStateChangedAsync(workloadId, "error", instance.Error!);
            }
            else
            {
                // Credentials are provisioned before the host install. A failure here is only
                // logged, and the install goes on.
                if (_credentialProvisioner is not null)
                {
                    try
                    {
                        await _credentialProvisioner.EnsureProvisionedAsync(
                            instance.InstanceId, definition.Id, hostId,
                            IdentityFilePath(definition.Id), ct);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "[Workloads] Credential provisioning failed for {Workload} — workload handshake will fail", workloadId);
                    }
                }

                // OnProgress is passed in, so each step the host reports updates the instance and
                // the listeners.
                var result = await host.InstallAsync(definition, instance.Config, installStages, OnProgress, ct);
                instance.State = result.Success ? WorkloadLifecycleState.Installed : WorkloadLifecycleState.Error;
                instance.StatusMessage = result.Success ? "Installed" : "Installation failed";
                // result.Error is copied even when the install succeeds, so it may be null or hold
                // a message.
                instance.Error = result.Error;
                _progressNotifier?.NotifyStateChangedAsync(
                    workloadId,
                    result.Success ? "installed" : "error",
                    result.Success ? "Installed" : result.Error ?? "Installation failed");
            }
        }
        catch (Exception ex)
        {
            // An install that threw or was cancelled ends in Error, not Installing, so it can be tried again.
            instance.State = WorkloadLifecycleState.Error;
            // A cancellation gets a fixed message; any other exception keeps its own message.
            instance.Error = ex is OperationCanceledException ? "Install cancelled" : ex.Message;
            instance.StatusMessage = "Installation failed";
            instance.UpdatedAt = DateTime.UtcNow;
            // The Error row is written before the rethrow, so the failed attempt survives a
            // restart and the caller still sees the exception.
            await PersistAsync(instance);
            _progressNotifier?.NotifyStateChangedAsync(workloadId, "error", instance.Error);
            throw;
        }

        // Both the success path and the unmet-prerequisites path end here and are persisted.
        instance.UpdatedAt = DateTime.UtcNow;
        await PersistAsync(instance);
        return instance;
    }

    public async Task<WorkloadInstance> StartAsync(string instanceId, CancellationToken ct = default)
    {
        var instance = GetInstance(instanceId)
            ?? throw new ArgumentException($"Unknown instance: {instanceId}");

        // Error is a per-attempt outcome, not a terminal lifecycle state — a failed
        // start (missing prereq, spawn failure, health-check timeout) shouldn't trap
        // the user behind a manual Uninstall; clear the error and fall through to a
        // retry attempt.
        if (instance.State == WorkloadLifecycleState.Error)
        {
            _logger.LogInformation("[Workloads] Retrying {Workload} from Error state (clearing prior error)", instance.WorkloadId);
            instance.Error = null;
            instance.StatusMessage = null;
            // Only moving to Stopped lets the state check below accept an instance that was in
            // Error; nothing is persisted until the Starting write further down.
            instance.State = WorkloadLifecycleState.Stopped;
        }

        // For example, calling StartAsync on an instance that is already Running, Starting or
        // Installing throws, and the instance is left unchanged.
        if (instance.State is not (WorkloadLifecycleState.Installed or WorkloadLifecycleState.Stopped))
            throw new InvalidOperationException($"Cannot start instance in state {instance.State}");

        var definition = _definitions.FirstOrDefault(d => d.Id == instance.WorkloadId)
            ?? throw new InvalidOperationException($"Definition not found: {instance.WorkloadId}");

        var host = _hostRegistry.GetHost(instance.HostId)
            ?? throw new InvalidOperationException($"Host not found: {instance.HostId}");

        // Starting is persisted before the process is spawned. If VELTETRA exits at this point,
        // LoadAsync later deletes the row as mid-transition.
        instance.State = WorkloadLifecycleState.Starting;
        instance.StatusMessage = "Starting...";
        instance.UpdatedAt = DateTime.UtcNow;
        await PersistAsync(instance);
        _progressNotifier?.NotifyStateChangedAsync(instance.WorkloadId, "starting", "Starting...");

        if (_credentialProvisioner is not null)
        {
            try
            {
                // Unlike InstallAsync, this passes the fixed host id "local" rather than
                // instance.HostId. A failure is only logged, and the start goes on.
                await _credentialProvisioner.EnsureProvisionedAsync(
                    instance.InstanceId, instance.WorkloadId, "local",
                    IdentityFilePath(instance.WorkloadId), ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Workloads] Credential check/provision failed for {Workload} at start — workload handshake will fail", instance.WorkloadId);
            }
        }

        _logger.LogInformation("[Workloads] Starting {Workload} on {Host}", instance.WorkloadId, instance.HostId);

        try
        {
            // Stamp the VELTETRA-assigned instance id into the env so workload backends
            // can scope their own trust grants to this specific VELTETRA install
            // (rather than a shared per-workload grant). Convention: any value that
            // starts with "_veltetra_" is reserved for VELTETRA-internal use.
            instance.Config.Values["_veltetra_instanceId"] = instance.InstanceId;

            // The host gets the instance config, including the reserved key written just above.
            var result = await host.StartAsync(definition, instance.Config, ct);
            if (result.Success)
            {
                // The process id and port are recorded before the health gate, so the Value reads
                // below expect the host to return both whenever Success is true.
                instance.ProcessId = result.ProcessId;
                instance.Port = result.Port;
                instance.StatusMessage = "Waiting for health check";
                instance.Error = null;
                _logger.LogInformation("[Workloads] {Workload} spawned (PID={Pid}, port={Port}) — awaiting health check",
                    instance.WorkloadId, result.ProcessId, result.Port);

                WorkloadHealthResult health;
                try
                {
                    // The health wait is capped at 30 seconds and also honours the caller's token.
                    health = await host.WaitForHealthyAsync(
                        result.ProcessId!.Value,
                        result.Port!.Value,
                        definition.GetHealthCheck(),
                        TimeSpan.FromSeconds(30),
                        ct);
                }
                catch (OperationCanceledException)
                {
                    // Caller cancelled during the health gate — make sure the child we
                    // just spawned doesn't outlive the call. Best effort; ignore failures.
                    try { await host.StopAsync(result.ProcessId!.Value, CancellationToken.None); }
                    catch { /* ignore — already cancelling */ }
                    // After cancellation the Error state is persisted here, because the rethrow
                    // passes the outer catch filter and skips the final persist at the end of the
                    // method.
                    instance.State = WorkloadLifecycleState.Error;
                    instance.Error = "Start cancelled during health check";
                    instance.ProcessId = null;
                    instance.Port = null;
                    await PersistAsync(instance);
                    throw;
                }

                if (!health.Healthy)
                {
                    // For example, stderr lines "a" and "b" give " | a | b", which is added to
                    // both the log and the Error text; with no lines the tail is empty.
                    var stderrTail = health.RecentStderr.Count > 0
                        ? " | " + string.Join(" | ", health.RecentStderr)
                        : string.Empty;
                    _logger.LogError("[Workloads] {Workload} failed health gate: {Reason}{Stderr}",
                        instance.WorkloadId, health.FailureReason, stderrTail);

                    // CancellationToken.None is used so the unhealthy child is still stopped when
                    // the caller's token has been cancelled.
                    try { await host.StopAsync(result.ProcessId!.Value, CancellationToken.None); }
                    catch (Exception stopEx) { _logger.LogWarning(stopEx, "[Workloads] Failed to stop unhealthy process"); }

                    // The process id and port are cleared, so later StopAsync and ShutdownAllAsync
                    // calls do not target a process that was just stopped.
                    instance.State = WorkloadLifecycleState.Error;
                    instance.Error = "Health check failed: " + health.FailureReason + stderrTail;
                    instance.StatusMessage = "Failed to start";
                    instance.ProcessId = null;
                    instance.Port = null;
                    _progressNotifier?.NotifyStateChangedAsync(instance.WorkloadId, "error", instance.Error!);
                }
                else
                {
                    instance.State = WorkloadLifecycleState.Running;
                    instance.StatusMessage = "Running";
                    // User-driven start always sets the flag.
                    instance.ShouldBeRunning = true;
                    _logger.LogInformation("[Workloads] {Workload} healthy (PID={Pid}, port={Port})",
                        instance.WorkloadId, result.ProcessId, result.Port);
                    _progressNotifier?.NotifyStateChangedAsync(instance.WorkloadId, "running", "Running");
                }
            }
            else
            {
                // The host could not spawn the process, so no process id or port was ever
                // recorded.
                instance.State = WorkloadLifecycleState.Error;
                instance.Error = result.Error;
                instance.StatusMessage = "Failed to start";
                _progressNotifier?.NotifyStateChangedAsync(instance.WorkloadId, "error", result.Error!);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter catches every exception except an OperationCanceledException raised while
            // ct is cancelled. An OperationCanceledException from some other source, with ct not
            // cancelled, is recorded here as an ordinary Error.
            instance.State = WorkloadLifecycleState.Error;
            instance.Error = ex.Message;
            instance.StatusMessage = "Failed to start";
            _logger.LogError(ex, "[Workloads] Failed to start {Workload}", instance.WorkloadId);
        }

        // Every outcome that does not throw ends here and is persisted: Running, a failed health
        // gate, a failed spawn, or an exception caught above.
        instance.UpdatedAt = DateTime.UtcNow;
        await PersistAsync(instance);
        return instance;
    }

    public async Task<WorkloadInstance> StopAsync(string instanceId, CancellationToken ct = default)
    {
        var instance = GetInstance(instanceId)
            ?? throw new ArgumentException($"Unknown instance: {instanceId}");

        // Only a Running instance with a known process can be stopped; Error, Stopped and the
        // transitional states all throw.
        if (instance.State != WorkloadLifecycleState.Running || !instance.ProcessId.HasValue)
            throw new InvalidOperationException($"Cannot stop instance in state {instance.State}");

        var host = _hostRegistry.GetHost(instance.HostId)
            ?? throw new InvalidOperationException($"Host not found: {instance.HostId}");

        instance.State = WorkloadLifecycleState.Stopping;
        instance.StatusMessage = "Stopping...";
        // User-driven stop — the instance should stay stopped on the next VELTETRA boot.
        instance.ShouldBeRunning = false;
        instance.UpdatedAt = DateTime.UtcNow;
        // Stopping is persisted before the host call. If VELTETRA exits before the call finishes,
        // LoadAsync later deletes this row as mid-transition.
        await PersistAsync(instance);
        _progressNotifier?.NotifyStateChangedAsync(instance.WorkloadId, "stopping", "Stopping...");

        _logger.LogInformation("[Workloads] Stopping {Workload} (PID={Pid})", instance.WorkloadId, instance.ProcessId);

        try
        {
            // If the stop is cancelled or fails, the catch below restores Running, but
            // ShouldBeRunning stays false.
            await host.StopAsync(instance.ProcessId.Value, ct);
        }
        catch
        {
            // The stop did not complete and the process may still be up: keep it stoppable, not Stopping.
            instance.State = WorkloadLifecycleState.Running;
            instance.StatusMessage = "Running";
            instance.UpdatedAt = DateTime.UtcNow;
            await PersistAsync(instance);
            _progressNotifier?.NotifyStateChangedAsync(instance.WorkloadId, "running", "Running");
            throw;
        }
        // The process id and port are cleared, so a later StopAsync or ShutdownAllAsync ignores
        // this instance.
        instance.State = WorkloadLifecycleState.Stopped;
        instance.StatusMessage = "Stopped";
        instance.ProcessId = null;
        instance.Port = null;
        instance.UpdatedAt = DateTime.UtcNow;
        await PersistAsync(instance);
        _progressNotifier?.NotifyStateChangedAsync(instance.WorkloadId, "stopped", "Stopped");

        return instance;
    }

    public async Task UninstallAsync(string instanceId, CancellationToken ct = default)
    {
        // A missing instance throws; a missing definition or host further down does not.
        var instance = GetInstance(instanceId)
            ?? throw new ArgumentException($"Unknown instance: {instanceId}");

        // If StopAsync throws here, the uninstall stops before anything is removed from the host,
        // the map or storage.
        if (instance.State == WorkloadLifecycleState.Running && instance.ProcessId.HasValue)
            await StopAsync(instanceId, ct);

        var definition = _definitions.FirstOrDefault(d => d.Id == instance.WorkloadId);
        var host = _hostRegistry.GetHost(instance.HostId);

        // When the definition or host is no longer registered, the host-side uninstall is skipped,
        // but the record is still removed.
        if (definition is not null && host is not null)
            await host.UninstallAsync(definition, instance.Config, ct);

        // The instance is removed from memory and then from storage. A failed delete is only
        // logged, so the row could come back on the next LoadAsync.
        _instances.TryRemove(instanceId, out _);
        await PersistRemovalAsync(instanceId);

        if (_credentialProvisioner is not null)
        {
            try
            {
                // The identity path is built from the workload id, not the instance id, so it is
                // the same path that other instances of this workload use.
                await _credentialProvisioner.RevokeAsync(instanceId, IdentityFilePath(instance.WorkloadId), ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[Workloads] Credential revocation failed for {Workload} instance {InstanceId}", instance.WorkloadId, instanceId);
            }
        }

        _logger.LogInformation("[Workloads] Uninstalled {Workload} from {Host}", instance.WorkloadId, instance.HostId);
    }

    /// <summary>
    /// Persists the instance state assigned by <paramref name="instance"/> mutations
    /// the caller already applied. Logs and swallows persistence failures so a
    /// transient storage hiccup doesn't fail an otherwise-successful lifecycle
    /// operation.
    /// </summary>
    private async Task PersistAsync(WorkloadInstance instance)
    {
        try
        {
            // ToEntity takes a snapshot of the instance as it is at this moment; changes made
            // afterwards are not stored until the next call.
            await _instanceRepository.UpsertAsync(ToEntity(instance));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Workloads] Failed to upsert instance {InstanceId} (workload={Workload}, state={State})",
                instance.InstanceId, instance.WorkloadId, instance.State);
        }
    }

    /// <summary>
    /// Uses the same log-and-continue rule as PersistAsync, for deletes; both UninstallAsync and
    /// LoadAsync call it.
    /// </summary>
    private async Task PersistRemovalAsync(string instanceId)
    {
        try
        {
            await _instanceRepository.DeleteByInstanceIdAsync(instanceId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Workloads] Failed to delete instance row {InstanceId}", instanceId);
        }
    }

    /// <summary>
    /// Only signals processes to stop. Instance state is not changed or persisted, so the rows stay
    /// Running and the next LoadAsync marks them Stopped with ShouldBeRunning set.
    /// </summary>
    public async Task ShutdownAllAsync(CancellationToken ct = default)
    {
        // The Running instances are copied to a list first, so the parallel stops work on a fixed
        // set.
        var running = _instances.Values
            .Where(i => i.State == WorkloadLifecycleState.Running && i.ProcessId.HasValue)
            .ToList();

        if (running.Count == 0)
        {
            _logger.LogInformation("[Workloads] Host shutdown — no running workloads to stop");
            return;
        }

        _logger.LogInformation("[Workloads] Host shutdown — stopping {Count} running workload(s) in parallel", running.Count);

        // Each stop catches all of its own exceptions, so one failure never stops the others or
        // makes Task.WhenAll fault.
        var stopTasks = running.Select(async instance =>
        {
            try
            {
                var host = _hostRegistry.GetHost(instance.HostId);
                if (host is null)
                {
                    _logger.LogWarning("[Workloads] Host shutdown — host '{Host}' not registered; leaving {Workload} (PID={Pid}) as-is",
                        instance.HostId, instance.WorkloadId, instance.ProcessId);
                    return;
                }

                // A process that has already exited is skipped. The check is by process id only,
                // so an id reused by another process would count as alive.
                if (IsProcessAlreadyExited(instance.ProcessId!.Value))
                {
                    _logger.LogInformation("[Workloads] Host shutdown — {Workload} (PID={Pid}) already exited (likely TTY signal propagation); skipping stop",
                        instance.WorkloadId, instance.ProcessId);
                    return;
                }

                _logger.LogInformation("[Workloads] Host shutdown — stopping {Workload} on {Host} (PID={Pid})",
                    instance.WorkloadId, instance.HostId, instance.ProcessId);

                // Same host stop path used by explicit instance stop
                await host.StopAsync(instance.ProcessId!.Value, ct);
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("[Workloads] Host shutdown — stop timed out for {Workload} (PID={Pid}); may be orphaned",
                    instance.WorkloadId, instance.ProcessId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[Workloads] Host shutdown — error stopping {Workload} (PID={Pid})",
                    instance.WorkloadId, instance.ProcessId);
            }
        });

        await Task.WhenAll(stopTasks);
    }

    /// <summary>
    /// Returns true only when the process is gone or reports that it has exited; any other error
    /// returns false, so the caller still tries the normal stop.
    /// </summary>
    private static bool IsProcessAlreadyExited(int pid)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, and that case
            // is handled below.
            using var process = Process.GetProcessById(pid);
            return process.HasExited;
        }
        catch (ArgumentException)
        {
            // PID doesn't exist anymore — already exited
            return true;
        }
        catch
        {
            // Race or permission issue — treat as uncertain, attempt the normal stop
            return false;
        }
    }

    /// <summary>
    /// All the work is synchronous; the method returns a completed task only so it fits an async
    /// interface.
    /// </summary>
    public Task CleanupOrphanedWorkloadDirectoryAsync(string workloadDefinitionId)
    {
        // Skip if VELTETRA still has the workload installed (any other instance).
        // Only a host-level delete with no surviving instance means the
        // workload dir is genuinely orphaned and safe to wipe.
        var anyInstance = _instances.Values.Any(i => i.WorkloadId == workloadDefinitionId);
        // The directory is shared by every instance of this workload, on any host and in any
        // state, so any such instance blocks the delete.
        if (anyInstance) return Task.CompletedTask;

        var dir = WorkloadPaths.ForWorkload(workloadDefinitionId);
        if (!Directory.Exists(dir)) return Task.CompletedTask;

        try
        {
            _logger.LogInformation("[Workloads] Removing orphaned workload directory for {Workload}: {Path}",
                workloadDefinitionId, dir);
            // A recursive delete also removes the identity file, because that file lives at the
            // root of this same directory.
            Directory.Delete(dir, recursive: true);
        }
        catch (Exception ex)
        {
            // Non-fatal — a fresh install may reuse stale files. Log so the
            // operator can manually clean up if needed.
            _logger.LogWarning(ex, "[Workloads] Failed to delete orphaned workload directory {Path}; a fresh install may reuse stale files", dir);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Called only by LoadAsync for a process id stored in a previous run. It kills a process that
    /// is still alive and keeps every failure inside this method.
    /// </summary>
    private void TryReapOrphan(int pid, string? workloadId)
    {
        try
        {
            var process = Process.GetProcessById(pid);
            if (process.HasExited)
            {
                process.Dispose();
                return;
            }

            _logger.LogWarning(
                "[Workloads] Found orphan workload process from previous run: {Workload} (PID={Pid}) — killing",
                workloadId, pid);

            try
            {
                // The whole process tree is killed, so child processes that still hold the
                // workload's port end too. The wait that follows is capped at 3000 ms.
                process.Kill(entireProcessTree: true);
                // Short grace for the OS to actually tear the tree down so the
                // subsequent listen-on-port succeeds.
                process.WaitForExit(milliseconds: 3000);
            }
            catch (Exception killEx)
            {
                // Best-effort: log at Warning so operators can investigate,
                // but caller continues to mark the instance Stopped so the
                // workload isn't blocked waiting for the orphan to vanish.
                _logger.LogWarning(killEx,
                    "[Workloads] Failed to kill orphan PID={Pid} for {Workload} — may still be alive",
                    pid, workloadId);
            }
            finally
            {
                // Disposed whether the kill works or not; the early-return path above disposes the
                // process itself.
                process.Dispose();
            }
        }
        catch (ArgumentException)
        {
            // No process with that PID — already gone, nothing to do.
        }
        catch (InvalidOperationException)
        {
            // Process raced exit between Is-check and Kill — benign.
        }
        catch (Exception ex)
        {
            // Unexpected exceptions here are non-fatal since the caller
            // still marks the instance Stopped.
            _logger.LogDebug(ex,
                "[Workloads] Orphan check skipped for {Workload} (PID={Pid}): {Reason}",
                workloadId, pid, ex.Message);
        }
    }

    public async Task LoadAsync()
    {
        // Only the first caller loads. A second concurrent caller returns at once, before the map
        // is filled, and a load that fails still leaves the flag set.
        if (Interlocked.Exchange(ref _loaded, 1) == 1)
            return;

        try
        {
            // Rows are processed one at a time; an exception from any of them goes to the outer
            // catch and leaves the map only partly filled.
            var entities = await _instanceRepository.GetAllAsync();
            foreach (var entity in entities)
            {
                var instance = FromEntity(entity);
                // Rows caught in Installing, Starting or Stopping are deleted from storage and
                // never added to the map.
                if (instance.State is WorkloadLifecycleState.Installing
                    or WorkloadLifecycleState.Starting
                    or WorkloadLifecycleState.Stopping)
                {
                    _logger.LogInformation(
                        "[Workloads] Discarding mid-transition instance {Id} (state={State})",
                        instance.InstanceId, instance.State);
                    await PersistRemovalAsync(instance.InstanceId);
                    continue;
                }

                // Leave ShouldBeRunning untouched for Error instances, but
                // hold the row in Error with a reset ProcessId/Port so lists
                // don't surface stale values from the previous run.
                if (instance.State == WorkloadLifecycleState.Error)
                {
                    _logger.LogInformation(
                        "[Workloads] Loaded persisted Error instance {Id} (error={Error})",
                        instance.InstanceId, instance.Error ?? "(no message)");
                    // The process id and port are cleared and the row is persisted again, so the
                    // stored values match the in-memory ones.
                    instance.ProcessId = null;
                    instance.Port = null;
                    _instances[instance.InstanceId] = instance;
                    await PersistAsync(instance);
                    continue;
                }

                // A Running row here means the previous VELTETRA process exited without a user
                // stop. The instance is marked to start again, any leftover process is killed, and
                // the row is stored as Stopped.
                if (instance.State == WorkloadLifecycleState.Running)
                {
                    if (!instance.ShouldBeRunning)
                    {
                        // Restore the "auto-restart on next boot" intent
                        // captured before the old VELTETRA process exited.
                        instance.ShouldBeRunning = true;
                    }

                    if (instance.ProcessId.HasValue)
                        TryReapOrphan(instance.ProcessId.Value, instance.WorkloadId);

                    instance.State = WorkloadLifecycleState.Stopped;
                    instance.StatusMessage = "Stopped (VELTETRA restarted)";
                    instance.ProcessId = null;
                    instance.Port = null;
                    _instances[instance.InstanceId] = instance;
                    await PersistAsync(instance);
                    continue;
                }

                // Installed, Stopped, NotInstalled and any other states are loaded as stored and
                // are not written back.
                _instances[instance.InstanceId] = instance;
            }

            // The count covers every row read, including discarded ones. For example, five rows
            // with one in Starting log 5, while the map gains 4.
            _logger.LogInformation("[Workloads] Loaded {Count} persisted workload instance(s) from host.db", entities.Count);
        }
        catch (Exception ex)
        {
            // Load failures are only logged; the flag stays set, so a later LoadAsync call will
            // not try again.
            _logger.LogWarning(ex, "[Workloads] Failed to load persisted state from host.db");
        }
    }

    /// <summary>
    /// ToEntity and FromEntity share these options, so the camelCase JSON they write and read uses
    /// the same property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// The state is stored as the enum name, such as "Running", and FromEntity parses it back the
    /// same way. CapabilityId is always written as null.
    /// </summary>
    private static WorkloadInstanceEntity ToEntity(WorkloadInstance instance) => new()
    {
        InstanceId = instance.InstanceId,
        WorkloadId = instance.WorkloadId,
        HostId = instance.HostId,
        State = instance.State.ToString(),
        StatusMessage = instance.StatusMessage,
        ProcessId = instance.ProcessId,
        Port = instance.Port,
        ConfigJson = JsonSerializer.Serialize(instance.Config, JsonOptions),
        InstallProgressJson = instance.InstallProgress is null
            ? null
            : JsonSerializer.Serialize(instance.InstallProgress, JsonOptions),
        Error = instance.Error,
        ShouldBeRunning = instance.ShouldBeRunning,
        CapabilityId = null,
        CreatedAt = instance.CreatedAt,
        UpdatedAt = instance.UpdatedAt,
    };

    private static WorkloadInstance FromEntity(WorkloadInstanceEntity entity)
    {
        // A state name that does not parse falls back to Stopped, so an unknown row loads as a
        // stoppable, startable instance.
        var state = Enum.TryParse<WorkloadLifecycleState>(entity.State, out var parsed)
            ? parsed
            : WorkloadLifecycleState.Stopped;

        // An empty config or a JSON null becomes an empty config. Malformed JSON makes Deserialize
        // throw, and that ends LoadAsync through its catch.
        var config = string.IsNullOrEmpty(entity.ConfigJson)
            ? new WorkloadInstanceConfig()
            : JsonSerializer.Deserialize<WorkloadInstanceConfig>(entity.ConfigJson, JsonOptions)
                ?? new WorkloadInstanceConfig();

        // A missing progress value stays null; only a stored value is deserialized.
        var progress = string.IsNullOrEmpty(entity.InstallProgressJson)
            ? null
            : JsonSerializer.Deserialize<InstallProgress>(entity.InstallProgressJson, JsonOptions);

        return new WorkloadInstance
        {
            InstanceId = entity.InstanceId,
            WorkloadId = entity.WorkloadId,
            HostId = entity.HostId,
            State = state,
            StatusMessage = entity.StatusMessage,
            ProcessId = entity.ProcessId,
            Port = entity.Port,
            Config = config,
            InstallProgress = progress,
            Error = entity.Error,
            ShouldBeRunning = entity.ShouldBeRunning,
            CreatedAt = entity.CreatedAt,
            UpdatedAt = entity.UpdatedAt,
        };
    }
}
