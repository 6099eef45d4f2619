using VELTETRA.Common;

namespace VELTETRA.Utils.OperatingSystems.Common;

/// <summary>
/// Defines the operation which will be used to execute a package.
/// </summary>
public interface IPackageOperationExecutor
{
    /// <summary>
    /// Executes the package operation for the given packages.
    /// </summary>
    Task<PackageOperationResult> Execute(string[] parameters, CancellationToken ct = default);

    /// <inheritdoc cref="IExecutor{T1, TResult}.Execute(T1[], CancellationToken)"/>
    Task<PackageOperationResult> Execute(string parameter, CancellationToken ct = default);
}

/// <summary>
/// Marker interfaces with the same contract, so each operation can be registered and resolved as
/// its own type.
/// </summary>
public interface IEnsurePackagesInstalledExecutor : IPackageOperationExecutor { }

public interface IInstallPackageExecutor : IPackageOperationExecutor { }

public interface IRemovePackageExecutor : IPackageOperationExecutor { }
