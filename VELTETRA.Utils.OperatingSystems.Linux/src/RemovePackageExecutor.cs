/*
 * Removes one installed package through the platform's package manager. Execute checks the
 * installed state first and returns Failure without resolving the platform when the package is
 * absent. Otherwise it reads the package manager from the extended platform info and, for apt,
 * runs the removal and re-checks. The single-string overload wraps its argument into a one-element
 * array.
 */
using System.Text.RegularExpressions;

using VELTETRA.Common;
using VELTETRA.Meta;
using VELTETRA.Utils.Cli;
using VELTETRA.Utils.OperatingSystems.Common;
using VELTETRA.Utils.Platform.DataObjects;
using VELTETRA.Utils.SoftwarePackages.AnswerProviders;

namespace VELTETRA.Utils.OperatingSystems.Linux;

/// <summary>
/// A class responsible for removing an installed package via the platform's package manager.
/// </summary>
public class RemovePackageExecutor : IRemovePackageExecutor
{
    /// <summary>
    /// Creates an instance of the <see cref="RemovePackageExecutor"/> class.
    /// </summary>
    public RemovePackageExecutor(IsPackageInstalledAnswerProvider isPackageInstalledAnswerProvider,
        IArtifactResolver<ExtendedPlatformInfo> extendedPlatformInfoResolver, VirtualCli virtualCli)
    {
        _isPackageInstalledAnswerProvider = isPackageInstalledAnswerProvider;
        _extendedPlatformInfoResolver = extendedPlatformInfoResolver;
        _virtualCli = virtualCli;
    }

    public async Task<PackageOperationResult> Execute(string[] parameters, CancellationToken ct = default)
    {
        PackageOperationResult result = new(OperationResultStatus.Failure, null);
        if (parameters.Length < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(parameters),
                "At least one parameter must be provided - a identifier of the package to be removed. Can't proceed execution.");
        }

        // Only the first parameter is used, and any further ones are ignored.
        var packageToRemove = parameters[0];
        if (!await _isPackageInstalledAnswerProvider.IsTrueAsync(packageToRemove, ct))
        {
            // A package that is not installed yields Failure here, not Success, and no command is
            // run.
            return result;
        }
        var platformInfo = await _extendedPlatformInfoResolver.ResolveAsync(ct);
        var packageManager = platformInfo.ExtendedAttributes.PackageManager;
        result = await RemovePackageViaPackageManager(packageToRemove, packageManager);
        return result;
    }

    private async Task<PackageOperationResult> RemovePackageViaPackageManager(string packageToRemove,
        string packageManager)
    {
        PackageOperationResult result;
        // Only "apt" is handled. Any other manager name throws ArgumentOutOfRangeException to the
        // caller.
        if (packageManager == "apt")
        {
            result = await RemoveAptPackage(packageToRemove);
        }
        else
        {
            throw new ArgumentOutOfRangeException(nameof(packageManager),
                "Don't know how to remove packages with " + packageManager);
        }

        return result;
    }

    private async Task<PackageOperationResult> RemoveAptPackage(string packageToRemove)
    {
        // Names failing the pattern return Failure before the name reaches the apt-get command
        // line.
        if (!IsSafePackageName(packageToRemove))
        {
            return new(OperationResultStatus.Failure, null);
        }

        // Unlike the installer, no index update is run before removal.
        await _virtualCli.ExecuteCommandScriptWrapped($"apt-get remove {packageToRemove} -y", true);
        // Success means the installed check now reports false. The command's own output is not
        // inspected.
        var isPackageRemoved = !await _isPackageInstalledAnswerProvider.IsTrueAsync(packageToRemove);
        return isPackageRemoved
            ? new(OperationResultStatus.Success, null)
            : new(OperationResultStatus.Failure, null);
    }

    private static bool IsSafePackageName(string packageName)
    {
        // This is the same pattern as the installer's: a leading letter or digit, then letters,
        // digits or . + : = ~ _ -. So "python3.11" passes and "--purge" fails.
        return !string.IsNullOrEmpty(packageName) &&
               Regex.IsMatch(packageName, "^[A-Za-z0-9][A-Za-z0-9.+:=~_-]*$");
    }

    public Task<PackageOperationResult> Execute(string parameter, CancellationToken ct = default)
    {
        return Execute([parameter], ct);
    }

    private readonly IsPackageInstalledAnswerProvider _isPackageInstalledAnswerProvider;
    private readonly IArtifactResolver<ExtendedPlatformInfo> _extendedPlatformInfoResolver;
    private readonly VirtualCli _virtualCli;
}
