/*
 * Answers whether NetworkManager is in use on the host. Two conditions must both hold: systemctl
 * reports NetworkManager.service as active, and nmcli is found and reports a managing state. If
 * the lookup for nmcli fails, the answer is false whatever the service state is. The overloads
 * take no parameters: any non-empty parameter throws NotImplementedException, and otherwise each
 * call delegates to the parameterless check.
 */
using VELTETRA.Common;
using VELTETRA.Meta;
using VELTETRA.Utils.Cli;

namespace VELTETRA.Knowledge.OperatingSystems.Linux;

public class IsNetworkManagerUsedAnswerProvider : IIsTrueAnswerProvider
{
    private readonly VirtualCli _virtualCli;

    public IsNetworkManagerUsedAnswerProvider(VirtualCli _virtualCli)
    {
        this._virtualCli = _virtualCli;
    }

    public async Task<bool> IsTrueAsync()
    {
        // Check if NetworkManager daemon is active via systemctl
        var isUnitActive = await _virtualCli.ExecuteCommand("systemctl",
            "is-active NetworkManager.service");
        // Needs a Success status and exactly "active" after trimming; "inactive" or "failed" give
        // false.
        var isActive = isUnitActive.Status == OperationResultStatus.Success &&
                       isUnitActive.StandardOutput.Trim() == "active";

        // Check if nmcli is available and NetworkManager is actively managing connections
        var nmcliCheck = await _virtualCli.ExecuteCommand("which", "nmcli");
        if (nmcliCheck.Status == OperationResultStatus.Success)
        {
            var nmcliStatus = await _virtualCli.ExecuteCommand("nmcli", "-t -f STATE general");
            // This is a substring match, so a terse state such as "connected (local only)" also
            // counts.
            var isManaging = nmcliStatus.Status == OperationResultStatus.Success &&
                             (nmcliStatus.StandardOutput.Contains("connected") ||
                              nmcliStatus.StandardOutput.Contains("asleep"));
            return isActive && isManaging;
        }

        return false;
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
            throw new NotImplementedException("Is network manager used answer provider doesn't accept parameters.");
        }

        return await IsTrueAsync(ct);
    }

    public async Task<bool> IsTrueAsync(string? parameter = null, CancellationToken ct = default)
    {
        if (!string.IsNullOrEmpty(parameter))
        {
            throw new NotImplementedException("Is network manager used answer provider doesn't accept parameters.");
        }

        return await IsTrueAsync();
    }
}
