/*
 * Installs each requested package that is not already present and reports one combined result.
 * Execute walks the names in order and asks the installed-check provider about each one, handing
 * missing ones to the install executor. Names that are present or install successfully go into one
 * list, and failed ones go into another. The single-string overload wraps its argument into a
 * one-element array and runs the same path.
 */
using VELTETRA.Common;
using VELTETRA.Extensions;
using VELTETRA.Meta;
using VELTETRA.Utils.Cli;
using VELTETRA.Utils.OperatingSystems.Common;
using VELTETRA.Utils.Platform.DataObjects;
using VELTETRA.Utils.SoftwarePackages.AnswerProviders;

namespace VELTETRA.Utils.OperatingSystems.Linux;

/// <summary>
/// A class responsible for ensuring that the given packages are installed, installing the missing ones.
/// </summary>
public class EnsurePackagesInstalledExecutor : IEnsurePackagesInstalledExecutor
{
    /// <summary>
    /// Creates an instance of the <see cref="EnsurePackagesInstalledExecutor"/> class.
    /// </summary>
    public EnsurePackagesInstalledExecutor(IsPackageInstalledAnswerProvider isPackageInstalledAnswerProvider,
        IInstallPackageExecutor installPackageExecutor,
        IArtifactResolver<ExtendedPlatformInfo> extendedPlatformInfoResolver, VirtualCli virtualCli)
    {
        _isPackageInstalledAnswerProvider = isPackageInstalledAnswerProvider;
        _installPackageExecutor = installPackageExecutor;
        _extendedPlatformInfoResolver = extendedPlatformInfoResolver;
        _virtualCli = virtualCli;
    }

    /// <summary>
    /// Every occurrence in parameters is checked, so a duplicated name is checked twice and added
    /// twice. The installed list therefore mirrors the input order, which the final comparison
    /// relies on.
    /// </summary>
    public async Task<PackageOperationResult> Execute(string[] parameters, CancellationToken ct = default)
    {
        List<string> packagesInstalled = [];
        List<string> packagesNotInstalled = [];
        if (parameters.Length < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(parameters),
                "At least one parameter must be provided - a identifier of the package to be installed/checked. Can't proceed execution.");
        }

        var packagesToInstall = parameters.ToList();
        foreach (var packageName in packagesToInstall)
        {
            if (!await _isPackageInstalledAnswerProvider.IsTrueAsync(packageName, ct))
            {
                // Only the package name is passed, so an InstallPackageExecutor here gets no skip
                // flag and tries knowledge solutions first.
                var installationResult = await _installPackageExecutor.Execute(packageName, ct);
                if (installationResult.Status != OperationResultStatus.Success)
                {
                    packagesNotInstalled.Add(packageName);
                }
                else if (installationResult.Status == OperationResultStatus.Success)
                {
                    packagesInstalled.Add(packageName);
                }
            }
            else
            {
                packagesInstalled.Add(packageName);
            }
        }

        // The installed list equals the input only when every name landed in it, in the same
        // order. For example, with [curl, git], curl present and git failing, installed is [curl],
        // so the result is Failure and the message lists git.
        return packagesToInstall.SequenceEqual(packagesInstalled)
            ? new(OperationResultStatus.Success, null)
            : new(OperationResultStatus.Failure,
                "Packages that failed to be installed: " + packagesNotInstalled.AsCommaSeparatedString());
    }

    public Task<PackageOperationResult> Execute(string parameter, CancellationToken ct = default)
    {
        return Execute([parameter], ct);
    }

    private readonly IsPackageInstalledAnswerProvider _isPackageInstalledAnswerProvider;
    private readonly IInstallPackageExecutor _installPackageExecutor;
    private readonly IArtifactResolver<ExtendedPlatformInfo> _extendedPlatformInfoResolver;
    private readonly VirtualCli _virtualCli;
}
