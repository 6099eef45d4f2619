using System.Threading;
using System.Threading.Tasks;

namespace VELTETRA.Workloads;

/// <summary>
/// Provisions and revokes workload instance credentials (OpenBao AppRole pairs,
/// agent tokens, or private key fragments). The concrete persistence layer
/// provides the vault-backed implementation; if vault is locked or unavailable,
/// EnsureProvisionedAsync must throw rather than silently proceed without credentials.
/// Null in environments that do not use workload instance credential isolation.
/// </summary>
public interface IWorkloadCredentialProvisioner
{
    /// <summary>
    /// Ensures all credentials for the given instance exist in the vault.
    /// Writes the identity file (AppRole role_id + secret_id) to disk at
    /// identityFilePath. Idempotent: if credentials already exist, it reads
    /// the existing secret_id rather than generating a new one.
    /// Throws if the vault is unavailable or locked.
    /// </summary>
    Task EnsureProvisionedAsync(
        string workloadInstanceId,
        string workloadId,
        string hostType,
        string identityFilePath,
        CancellationToken ct = default);

    /// <summary>
    /// Revokes all vault credentials for the given instance and deletes
    /// the local identity file. Called before wiping the instance directory.
    /// No-op if credentials do not exist.
    /// </summary>
    Task RevokeAsync(
        string workloadInstanceId,
        string identityFilePath,
        CancellationToken ct = default);
}
