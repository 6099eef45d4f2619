/*
 * Declares a configuration solution for systemd-networkd, scoped to Linux hosts with systemd. Its
 * constructor takes a CLI, package install and remove executors, and answer providers for
 * installed packages and systemd units, and stores them in fields. Both the single-string and the
 * parameterless Apply overloads route into the array overload. That overload throws
 * NotImplementedException, so every application of this solution ends in that exception rather
 * than a result.
 */
using VELTETRA.Common;
using VELTETRA.Knowledge.Common;
using VELTETRA.Utils.Cli;
using VELTETRA.Utils.OperatingSystems.Common;
using VELTETRA.Utils.SoftwarePackages.AnswerProviders;

namespace VELTETRA.Knowledge.OperatingSystems.Linux;

public class SystemdNetworkdConfigurationSolution : ComplexSystemConfigurationSolution
{
    private readonly VirtualCli _virtualCli;
    private readonly IInstallPackageExecutor _installPackageExecutor;
    private readonly IRemovePackageExecutor _removePackageExecutor;
    private readonly IsPackageInstalledAnswerProvider _isPackageInstalledAnswerProvider;
    private readonly IsSystemdUnitPresentAnswerProvider _isSystemdUnitPresentAnswerProvider;

    public override string ApplicabilityScope => "Linux,systemd";
    public override string SubjectIdentifier => "systemd-networkd";

    public SystemdNetworkdConfigurationSolution(
        VirtualCli virtualCli,
        IInstallPackageExecutor installPackageExecutor,
        IRemovePackageExecutor removePackageExecutor,
        IsPackageInstalledAnswerProvider isPackageInstalledAnswerProvider,
        IsSystemdUnitPresentAnswerProvider isSystemdUnitPresentAnswerProvider)
    {
        _virtualCli = virtualCli;
        _installPackageExecutor = installPackageExecutor;
        _removePackageExecutor = removePackageExecutor;
        _isPackageInstalledAnswerProvider = isPackageInstalledAnswerProvider;
        _isSystemdUnitPresentAnswerProvider = isSystemdUnitPresentAnswerProvider;
    }

    private void Fail() =>
        throw new PrerequisitesNotSatisfiedException(
            "Current system can't be modified towards switching it to systemd-networkd. Can't proceed with Configuration solution execution.");

    public override async Task<KnowledgeSolutionApplicationResult> Apply(string[] parameters,
        CancellationToken ct = default)
    {
        // Thrown unconditionally, before any injected dependency is touched, so applying this
        // solution never changes the host.
        throw new NotImplementedException(
            "Implementation hasn't been finished since was abandoned as useless in target AP/WiFi station scenario");
    }

    /// <summary>
    /// Wraps the single parameter in an array, which the array overload never reaches beyond
    /// throwing.
    /// </summary>
    public override Task<KnowledgeSolutionApplicationResult> Apply(string parameter, CancellationToken ct = default) =>
        Apply([parameter], ct);

    public override Task<KnowledgeSolutionApplicationResult> Apply(CancellationToken ct = default) =>
        Apply([], ct);
}
