/*
 * Installs the iptables-persistent apt package without interactive prompts. It preseeds the
 * package's autosave_v4 and autosave_v6 debconf questions with debconf-set-selections and requires
 * both pipes to produce no output. It then installs the package, removes the preseeded questions
 * again with debconf-communicate UNREGISTER, and reports Success or Failure. That outcome comes
 * from a fresh installed-package check rather than from the installer's own result. No Apply
 * overload uses its parameters.
 */
using VELTETRA.Common;
using VELTETRA.Knowledge.Common;
using VELTETRA.Utils.Cli;
using VELTETRA.Utils.OperatingSystems.Linux;
using VELTETRA.Utils.SoftwarePackages.AnswerProviders;

namespace VELTETRA.Knowledge.OperatingSystems.Linux;

public class IPTablesPersistentInstallationSolution : ComplexPackageInstallSolution
{
    private readonly VirtualCli _virtualCli;
    private readonly InstallPackageExecutor _installPackageExecutor;
    private readonly IsPackageInstalledAnswerProvider _isPackageInstalledAnswerProvider;

    public override string ApplicabilityScope => "Linux,apt";
    public override string SubjectIdentifier => "iptables-persistent";

    public IPTablesPersistentInstallationSolution(
        VirtualCli virtualCli,
        InstallPackageExecutor installPackageExecutor,
        IsPackageInstalledAnswerProvider isPackageInstalledAnswerProvider)
    {
        _virtualCli = virtualCli;
        _installPackageExecutor = installPackageExecutor;
        _isPackageInstalledAnswerProvider = isPackageInstalledAnswerProvider;
    }

    public override async Task<KnowledgeSolutionApplicationResult> Apply(string[] parameters,
        CancellationToken ct = default)
    {
        var iptablesPersistentPackageName = "iptables-persistent";

        // Each raw string literal is one complete shell pipeline handed whole to
        // ProcessCommandWithAPipe.
        var debconfSetSelection1 = """
                                   echo iptables-persistent iptables-persistent/autosave_v4 boolean true | debconf-set-selections
                                   """;
        var debconfSetSelection2 = """
                                   echo iptables-persistent iptables-persistent/autosave_v6 boolean true | debconf-set-selections
                                   """;
        var debconfUnregister1 = """
                                 echo UNREGISTER iptables-persistent/autosave_v4 | debconf-communicate iptables-persistent
                                 """;
        var debconfUnregister2 = """
                                 echo UNREGISTER iptables-persistent/autosave_v6 | debconf-communicate iptables-persistent
                                 """;

        // Both answers must be in the debconf database before the install runs so the package's
        // configuration step finds them instead of prompting.
        var echo1Response = await _virtualCli.ProcessCommandWithAPipe(debconfSetSelection1, true, true);
        var echo2Response = await _virtualCli.ProcessCommandWithAPipe(debconfSetSelection2, true, true);

        // debconf-set-selections prints nothing when it succeeds, so any stdout or stderr text
        // from either pipe counts as failure. Throwing here skips the install and both unregister
        // steps, so a preseed that did succeed stays in the debconf database.
        if (!string.IsNullOrEmpty(echo1Response.StandardOutput) || !string.IsNullOrEmpty(echo2Response.StandardOutput) ||
            !string.IsNullOrEmpty(echo1Response.ErrorOutput) || !string.IsNullOrEmpty(echo2Response.ErrorOutput))
        {
            throw new Exception(
                "debconf-set-selection pipe didn't return an empty response which was expected. Execution of the knowledge solution can't proceed.");
        }

        // The executor's result is not inspected; the installed check below decides the outcome.
        await _installPackageExecutor.Execute([iptablesPersistentPackageName, bool.TrueString], ct);

        // Runs after the install so the preseeded values were available to it; the output of these
        // pipes is not checked.
        await _virtualCli.ProcessCommandWithAPipe(debconfUnregister1, true, false);
        await _virtualCli.ProcessCommandWithAPipe(debconfUnregister2, true, false);

        // true maps to Success and false to Failure.
        var isPackageInstalled = await _isPackageInstalledAnswerProvider.IsTrueAsync(iptablesPersistentPackageName);

        return isPackageInstalled
            ? new KnowledgeSolutionApplicationResult(OperationResultStatus.Success)
            : new KnowledgeSolutionApplicationResult(OperationResultStatus.Failure);
    }

    /// <summary>
    /// The array overload ignores its contents, so the passed value has no effect.
    /// </summary>
    public override Task<KnowledgeSolutionApplicationResult> Apply(string parameter, CancellationToken ct = default) =>
        Apply([parameter], ct);

    public override Task<KnowledgeSolutionApplicationResult> Apply(CancellationToken ct = default) =>
        Apply([], ct);
}
