/*
 * Answers whether a named systemd unit exists by running systemctl status on it and checking
 * stderr for "could not be found.". The unit name must be supplied as a parameter. The
 * parameterless overloads, a null or empty array and a null or empty name all throw
 * NotImplementedException through Fail. A name with any character other than a letter, digit, '.',
 * '-', '_', ':' or '@' throws ArgumentException before any command runs.
 */
using VELTETRA.Common;
using VELTETRA.Meta;
using VELTETRA.Utils.Cli;

namespace VELTETRA.Knowledge.OperatingSystems.Linux;

public class IsSystemdUnitPresentAnswerProvider : IIsTrueAnswerProvider
{
    private readonly VirtualCli _virtualCli;

    public IsSystemdUnitPresentAnswerProvider(VirtualCli _virtualCli)
    {
        this._virtualCli = _virtualCli;
    }

    private async Task<bool> IsUnitFound(string unitName)
    {
        var systemctlResponse = await _virtualCli.ExecuteCommand("systemctl", $"status {unitName}");

        // Only that phrase means absent, so an inactive or failed unit, which systemctl still
        // reports, counts as present.
        return !systemctlResponse.ErrorOutput.Contains("could not be found.");
    }

    public Task<bool> IsTrueAsync()
    {
        // Fail always throws, so the return after it is never reached.
        Fail();
        return Task.FromResult(false);
    }

    public Task<bool> IsTrueAsync(CancellationToken ct = default)
    {
        Fail();
        return Task.FromResult(false);
    }

    public async Task<bool> IsTrueAsync(string[]? parameters = null, CancellationToken ct = default)
    {
        if (parameters == null || parameters.Length < 1)
        {
            Fail();
        }

        // Only the first element is used; any further elements are ignored.
        return await IsTrueAsync(parameters![0], ct);
    }

    public async Task<bool> IsTrueAsync(string? parameter = null, CancellationToken ct = default)
    {
        // Validate the unit name to prevent command injection before interpolating it into a command.
        // Only allow safe character set (alphanumeric, dot, dash, underscore, colon, at sign for template instances).
        if (string.IsNullOrEmpty(parameter))
        {
            Fail();
        }

        if (parameter!.Any(c => !(char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' || c == ':' || c == '@')))
        {
            throw new ArgumentException("Unit name contains invalid characters.", nameof(parameter));
        }

        return await IsUnitFound(parameter);
    }

    private void Fail() =>
        throw new NotImplementedException(
            "Can't check if systemd unit is present if the Unit name isn't provided as a parameter.");
}
