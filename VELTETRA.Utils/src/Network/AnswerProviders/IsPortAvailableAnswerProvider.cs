/*
 * Answers whether a TCP port can be bound right now by starting and immediately stopping a
 * listener on every IPv4 interface.
 */
using System.Net;
using System.Net.Sockets;
using VELTETRA.Meta;

namespace VELTETRA.Utils.Network.AnswerProviders;

public class IsPortAvailableAnswerProvider : IIsTrueAnswerProvider
{
    public Task<bool> IsTrueAsync() => throw new ArgumentOutOfRangeException("Supplied parameters array does not contain at least one argument. Without it there is nothing to check.");


    public Task<bool> IsTrueAsync(CancellationToken ct = default) => throw new ArgumentOutOfRangeException("Supplied parameters array does not contain at least one argument. Without it there is nothing to check.");


    public Task<bool> IsTrueAsync(string[]? parameters = null, CancellationToken ct = default)
    {
        if(parameters == null || parameters.Length < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(parameters), "Supplied parameters array does not contain at least one argument. Without it there is nothing to check.");
        }

        var portNumber = 0;
        // Non-numeric text throws instead of returning false.
        if(!int.TryParse(parameters[0], out portNumber))
        {
            throw new ArgumentOutOfRangeException(nameof(parameters), "Supplied parameter is not a valid port number.");
        }

        return Task.FromResult(IsPortAvailable(portNumber));
    }


    public Task<bool> IsTrueAsync(string? parameter = null, CancellationToken ct = default) => this.IsTrueAsync(new string[] { parameter }, ct);

    /// <summary>
    /// Port 0 lets the system pick an ephemeral port, so it normally reports true.
    /// </summary>
    public static bool IsPortAvailable(int port)
    {
        try
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            // The port is released at once, so another process can take it before the caller uses
            // it.
            listener.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        } 
    }
}
