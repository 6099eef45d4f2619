using System.Net;

namespace VELTETRA.Networking.WireGuard.Stun;

/// <summary>
///     STUN client for external (public) address discovery.
/// </summary>
public interface IStunClient
{
    /// <summary>
    ///     Discovers the public (external) IP:port from the given servers or defaults.
    /// </summary>
    /// <param name="servers">STUN server endpoints; if null, defaults are used.</param>
    /// <param name="timeout">Per-request timeout.</param>
    /// <param name="ct">Cancellation.</param>
    Task<IPEndPoint?> DiscoverAsync(IReadOnlyList<(string Host, ushort Port)>? servers = null, TimeSpan? timeout = null, CancellationToken ct = default);
}
