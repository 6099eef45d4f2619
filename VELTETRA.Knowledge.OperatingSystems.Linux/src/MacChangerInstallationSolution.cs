/*
 * Installs the macchanger apt package without interactive prompts. It preseeds
 * macchanger/automatically_run as true with debconf-set-selections and requires that pipe to
 * produce no output. After installing, it unregisters the preseeded question with
 * debconf-communicate. The result comes from a fresh installed-package check, not from the
 * installer's own outcome. No Apply overload uses its parameters.
 */
using VELTETRA.Common;
using VELTETRA.Knowledge.Common;
using VELTETRA.Utils.Cli;
using VELTETRA.Utils.OperatingSystems.Linux;
using VELTETRA.Utils.SoftwarePackages.AnswerProviders;

namespace VELTETRA.Knowledge.OperatingSystems.Linux;

public class MacChangerInstallationSolution : ComplexPackageInstallSolution
{
    private readonly VirtualCli _virtualCli;
    private readonly InstallPackageExecutor _installPackageExecutor;
    private readonly IsPackageInstalledAnswerProvider _isPackageInstalledAnswerProvider;

    public override string ApplicabilityScope => "Linux,apt";
    public override string SubjectIdentifier => "macchanger";

    public MacChangerInstallationSolution(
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
        var macChangerPackageName = "macchanger";

        var debconfSetSelection1 = """
                                   echo macchanger macchanger/automatically_run boolean true | debconf-set-selections
                                   """;
        var debconfUnregisterSelection1 = """
                                          echo UNREGISTER macchanger/automatically_run | debconf-communicate macchanger
                                          """;

        // The answer must be in the debconf database before the install so the package's
        // configuration step uses it instead of prompting.
        var echo1Response = await _virtualCli.ProcessCommandWithAPipe(debconfSetSelection1, true, true);

        // debconf-set-selections is silent when it succeeds, so any output is treated as failure
        // and the install never starts.
        if (!string.IsNullOrEmpty(echo1Response.StandardOutput) || !string.IsNullOrEmpty(echo1Response.ErrorOutput))
        {
            throw new Exception(
                "debconf-set-selection pipe didn't return an empty response which was expected. Execution of the knowledge solution can't proceed.");
        }

        // The executor's result is not inspected; the installed check below decides the outcome.
        await _installPackageExecutor.Execute([macChangerPackageName, bool.TrueString], ct);

        // Runs only after the install, since the preseeded value has to exist while the package
        // configures; its output is not checked.
        await _virtualCli.ProcessCommandWithAPipe(debconfUnregisterSelection1, true, false);

        // true maps to Success and false to Failure.
        var isPackageInstalled = await _isPackageInstalledAnswerProvider.IsTrueAsync(macChangerPackageName);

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
