/*
 * Finds free TCP ports by asking IsPortAvailableAnswerProvider about successive port numbers.
 * AnswerAsync returns the first free port at or above a given start. FindMultipleAsync collects a
 * requested count of free ports and skips busy ones. Ports are only known to be free at the moment
 * they are checked; nothing reserves them.
 */
using VELTETRA.Meta;

namespace VELTETRA.Utils.Network.AnswerProviders;

public class ClosestAvailablePortNumberAnswerProvider : IIntegerAnswerProvider
{
    private readonly IsPortAvailableAnswerProvider isPortAvailableAnswerProvider;

    public ClosestAvailablePortNumberAnswerProvider(IsPortAvailableAnswerProvider isPortAvailableAnswerProvider)
    {
        this.isPortAvailableAnswerProvider = isPortAvailableAnswerProvider;
    }

    public Task<int> AnswerAsync() => throw new ArgumentOutOfRangeException(nameof(AnswerAsync), "Starting port number is mandatory.");


    public Task<int> AnswerAsync(CancellationToken ct = default) => throw new ArgumentOutOfRangeException(nameof(AnswerAsync), "Starting port number is mandatory.");


    public async Task<int> AnswerAsync(string[]? parameters = null, CancellationToken ct = default)
    {
        if (parameters == null || parameters.Length < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(parameters), "Supplied parameters array does not contain at least one argument. Without it there is nothing to check.");
        }

        int portNumber = 0;
        // Example: "8080" when 8080 and 8081 are busy returns 8082.
        if(!int.TryParse(parameters[0], out portNumber))
        {
            throw new ArgumentOutOfRangeException(nameof(parameters), "Supplied parameter is not a valid port number.");
        }

        // This loop has no upper bound of its own; it ends when a port is free, on cancellation,
        // or when the availability check throws.
        while(!await isPortAvailableAnswerProvider.IsTrueAsync(new string[] { portNumber.ToString() }, ct))
        {
            portNumber++;
            // Cancellation is checked only after a busy port, so a free starting port returns
            // without checking the token.
            ct.ThrowIfCancellationRequested();
        }

        return portNumber;
    }


    /// <summary>
    /// A null parameter fails int.TryParse and throws the "not a valid port number" error.
    /// </summary>
    public Task<int> AnswerAsync(string? parameter = null, CancellationToken ct = default) => this.AnswerAsync(new string[] { parameter }, ct);

    public async Task<int[]> FindMultipleAsync(int startPort, int count, CancellationToken ct = default)
    {
        if (count < 1) throw new ArgumentOutOfRangeException(nameof(count), "count must be >= 1");

        var results = new List<int>(count);
        var next = startPort;

        while (results.Count < count)
        {
            ct.ThrowIfCancellationRequested();
            // Example: start 5000 and count 2 with 5001 busy gives [5000, 5002].
            if (await isPortAvailableAnswerProvider.IsTrueAsync(new[] { next.ToString() }, ct))
                results.Add(next);

            next++;

            // Gives up once the next candidate passes 65535, the highest TCP port number.
            if (next > 65535) throw new InvalidOperationException($"Could not find {count} free ports starting at {startPort}");
        }

        return [.. results];
    }
}
