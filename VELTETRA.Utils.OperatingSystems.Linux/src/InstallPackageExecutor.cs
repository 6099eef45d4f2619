/*
 * Installs one package, first through matching knowledge solutions and then through the platform's
 * package manager. Execute reads the package name and an optional skip flag, resolves the extended
 * platform info, and returns Success at once if the package is already reported installed.
 * Otherwise it tries the applicable solutions until one succeeds, then falls back to apt, which
 * updates the index, installs and re-checks.
 */
using System.Text.RegularExpressions;

using VELTETRA.Common;
using VELTETRA.Knowledge.Common;
using VELTETRA.Meta;
using VELTETRA.Utils.Cli;
using VELTETRA.Utils.OperatingSystems.Common;
using VELTETRA.Utils.Platform.DataObjects;
using VELTETRA.Utils.SoftwarePackages.AnswerProviders;

namespace VELTETRA.Utils.OperatingSystems.Linux;

/// <summary>
/// A class responsible for installing a package, via an applicable knowledge solution or the platform's package manager.
/// </summary>
public class InstallPackageExecutor : IInstallPackageExecutor
{
    /// <summary>
    /// Creates an instance of the <see cref="InstallPackageExecutor"/> class.
    /// </summary>
    public InstallPackageExecutor(IsPackageInstalledAnswerProvider isPackageInstalledAnswerProvider,
        IArtifactResolver<ExtendedPlatformInfo> extendedPlatformInfoResolver, VirtualCli virtualCli,
        Func<IList<IKnowledgeSolution>> knowledgeSolutionsRetriever)
    {
        _isPackageInstalledAnswerProvider = isPackageInstalledAnswerProvider;
        _extendedPlatformInfoResolver = extendedPlatformInfoResolver;
        _virtualCli = virtualCli;
        _knowledgeSolutionsRetriever = knowledgeSolutionsRetriever;
    }

    public async Task<PackageOperationResult> Execute(string[] parameters, CancellationToken ct = default)
    {
        PackageOperationResult result = new(OperationResultStatus.Failure, null);
        if (parameters.Length < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(parameters),
                "At least one parameter must be provided - a identifier of the package to be installed. Can't proceed execution.");
        }

        var packageToInstall = parameters[0];
        bool skipKnowledgeSolutions = false;
        // An optional second parameter turns off the knowledge-solution step. bool.Parse accepts
        // only true or false, case-insensitively, and throws FormatException on anything else,
        // such as "yes".
        if (parameters.Length > 1)
        {
            skipKnowledgeSolutions = bool.Parse(parameters[1]);
        }

        // This is resolved even when the package turns out to be installed. Its OperatingSystem
        // value filters solutions, and its PackageManager picks the installer.
        var platformInfo = await _extendedPlatformInfoResolver.ResolveAsync(ct);
        if (await _isPackageInstalledAnswerProvider.IsTrueAsync(packageToInstall, ct))
        {
            return new(OperationResultStatus.Success, null);
        }
        if (!skipKnowledgeSolutions)
        {
            // A solution qualifies only with the action "InstallPackage", a subject identical to
            // the package name (case-sensitive), and an applicability scope containing the
            // operating system's string form.
            var solutionsThatCanInstallPackage = _knowledgeSolutionsRetriever.Invoke()
                    .Where(sol => sol.Action == "InstallPackage" &&
                                  sol.SubjectIdentifier == packageToInstall &&
                                  sol.ApplicabilityScope.Contains(platformInfo.OperatingSystem.ToString()));
            if (solutionsThatCanInstallPackage.Any())
            {
                foreach (var knowledgeSolution in solutionsThatCanInstallPackage)
                {
                    // Solutions are tried in list order, and a failed one falls through to the
                    // next. When none succeed, control drops to the package manager.
                    var solutionResult = await knowledgeSolution.Apply(ct);
                    if (solutionResult.Status == OperationResultStatus.Success)
                    {
                        return new(OperationResultStatus.Success, $"Applied via {knowledgeSolution.GetType()}");
                    }
                }
            }
        }

        var packageManager = platformInfo.ExtendedAttributes.PackageManager;
        result = await InstallPackageViaPackageManager(packageToInstall, packageManager);
        return result;
    }

    private async Task<PackageOperationResult> InstallPackageViaPackageManager(string packageToInstall,
        string packageManager)
    {
        PackageOperationResult result;
        // Only "apt" is handled. Any other value, including null, throws
        // ArgumentOutOfRangeException out of Execute.
        if (packageManager == "apt")
        {
            result = await InstallAptPackage(packageToInstall);
        }
        else
        {
            throw new ArgumentOutOfRangeException(nameof(packageManager),
                "Don't know how to install packages with " + packageManager);
        }

        return result;
    }

    private async Task<PackageOperationResult> InstallAptPackage(string packageToInstall)
    {
        // Names that fail the pattern return Failure without running any command, because the name
        // is interpolated straight into the apt-get command line.
        if (!IsSafePackageName(packageToInstall))
        {
            return new(OperationResultStatus.Failure, null);
        }

        // The index update runs first and throws AuthorizationException when its output shows a
        // permission error, so in that case the install is never attempted.
        await UpdateAptPackageStore();
        await _virtualCli.ExecuteCommandScriptWrapped($"apt-get install {packageToInstall} -y", true);
        // Success is taken from a fresh installed check, not from the command's output.
        var isPackageInstalled = await _isPackageInstalledAnswerProvider.IsTrueAsync(packageToInstall);
        return isPackageInstalled
            ? new(OperationResultStatus.Success, null)
            : new(OperationResultStatus.Failure, null);
    }
    private async Task UpdateAptPackageStore()
    {
        var resultIfIndicationOfInsufficientPrivileges = await _virtualCli.ExecuteCommandScriptWrapped("apt-get update -y", true);
        var failedCallIndication = "(13: Permission denied)";
        if (resultIfIndicationOfInsufficientPrivileges.StandardOutput.Contains(failedCallIndication))
        {
            throw new AuthorizationException();
        }
    }

    private static bool IsSafePackageName(string packageName)
    {
        // The first character must be a letter or digit, and the rest letters, digits or . + : = ~
        // _ -. For example, "libssl-dev" and "g++" pass, while "-y", "a b" and "a;b" fail.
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
    private readonly Func<IList<IKnowledgeSolution>> _knowledgeSolutionsRetriever;
}
