/*
 * Answers whether the host runs systemd by reading the command name of PID 1 with ps. The answer
 * is true only if the output equals "systemd" exactly as returned, with no trimming. The overloads
 * take no parameters: a non-empty one throws NotImplementedException, and otherwise each call
 * delegates to the parameterless check.
 */
using VELTETRA.Common;
using VELTETRA.Meta;
using VELTETRA.Utils.Cli;

namespace VELTETRA.Knowledge.OperatingSystems.Linux;

public class IsSystemdUsedAnswerProvider : IIsTrueAnswerProvider
{
    private readonly VirtualCli _virtualCli;

    public IsSystemdUsedAnswerProvider(VirtualCli _virtualCli)
    {
        this._virtualCli = _virtualCli;
    }

    public async Task<bool> IsTrueAsync()
    {
        // --no-headers -o comm prints just the command name of process 1, so no header line
        // appears before it.
        var result = await _virtualCli.ExecuteCommand("ps", "--no-headers -o comm 1");
        return result.StandardOutput == "systemd";
    }

    public async Task<bool> IsTrueAsync(CancellationToken ct = default)
    {
        return await IsTrueAsync();
    }

    public async Task<bool> IsTrueAsync(string[]? parameters = null, CancellationToken ct = default)
    {
        // A null or empty array is accepted and treated as no parameters.
        if (parameters?.Length > 0)
        {
            throw new NotImplementedException("Is systemd used answer provider doesn't accept parameters.");
        }

        return await IsTrueAsync(ct);
    }

    public async Task<bool> IsTrueAsync(string? parameter = null, CancellationToken ct = default)
    {
        if (!string.IsNullOrEmpty(parameter))
        {
            throw new NotImplementedException("Is systemd used answer provider doesn't accept parameters.");
        }

        return await IsTrueAsync();
    }
}
