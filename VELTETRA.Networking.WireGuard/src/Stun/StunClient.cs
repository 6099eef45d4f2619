/*
 * Finds this host's public address and port as a server outside sees them, by sending a STUN
 * binding request over UDP. DiscoverAsync walks the server list in order and gives each server its
 * own timeout and a fresh socket; timeouts and socket errors only move it on to the next server.
 * It returns the first address a server reports, and ParseMappedAddress prefers the XOR-mapped
 * attribute over the plain one.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace VELTETRA.Networking.WireGuard.Stun;

/// <summary>
///     STUN (RFC 5389) binding request over UDP; asks each server in turn until one answers.
/// </summary>
public class StunClient : IStunClient
{
    /// <summary>
    /// Written into bytes 4..7 of every request; its top 16 bits also unmask the XOR-mapped port.
    /// </summary>
    private const uint MagicCookie = 0x2112A442;
    private const ushort BindingRequest = 0x0001;
    private const ushort BindingSuccess = 0x0101;
    private const ushort MappedAddress = 0x0001;
    private const ushort XorMappedAddress = 0x0020;

    public static readonly IReadOnlyList<(string Host, ushort Port)> DefaultServers =
    [
        ("stun.l.google.com", 19302),
        ("stun1.l.google.com", 19302),
        ("stun.cloudflare.com", 3478)
    ];

    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(3);

    private readonly ILogger<StunClient> _logger;

    public StunClient(ILogger<StunClient> logger)
    {
        _logger = logger;
    }

    public async Task<IPEndPoint?> DiscoverAsync(IReadOnlyList<(string Host, ushort Port)>? servers = null, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        foreach (var (host, port) in servers ?? DefaultServers)
        {
            // Each server gets a fresh source linked to the caller's token, so one server's
            // timeout does not shorten the next server's wait, and it covers the DNS lookup, the
            // send and the receive.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout ?? DefaultTimeout);
            try
            {
                var address = (await Dns.GetHostAddressesAsync(host, timeoutCts.Token))
                    .OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork).First();
                using var udp = new UdpClient(address.AddressFamily);

                // Header: type, length (no attributes), magic cookie, 96-bit transaction id
                var request = new byte[20];
                BinaryPrimitives.WriteUInt16BigEndian(request, BindingRequest);
                BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(4), MagicCookie);
                RandomNumberGenerator.Fill(request.AsSpan(8, 12));
                await udp.SendAsync(request, new IPEndPoint(address, port), timeoutCts.Token);

                // Datagrams with a different transaction id are dropped and the wait goes on; only
                // the timeout or cancellation ends a silent wait.
                while (true)
                {
                    var response = (await udp.ReceiveAsync(timeoutCts.Token)).Buffer;
                    if (response.Length >= 20 && response.AsSpan(8, 12).SequenceEqual(request.AsSpan(8, 12)))
                    {
                        var mapped = ParseMappedAddress(response);
                        _logger.LogDebug("STUN {Host}:{Port} mapped address {Mapped}", host, port, mapped);
                        if (mapped != null)
                            return mapped;
                        // A matching reply without a usable address ends this server's attempt and
                        // moves on to the next server.
                        break;
                    }
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Reached only when this server times out; the filter lets a cancellation of the
                // caller's own token propagate.
                _logger.LogDebug("STUN {Host}:{Port} did not answer in time", host, port);
            }
            catch (SocketException ex)
            {
                _logger.LogDebug("STUN {Host}:{Port} failed: {Message}", host, port, ex.Message);
            }
        }

        return null;
    }

    /// <summary>
    ///     Reads XOR-MAPPED-ADDRESS, or MAPPED-ADDRESS if the server sends only that, from a binding success response.
    /// </summary>
    private static IPEndPoint? ParseMappedAddress(byte[] response)
    {
        if (BinaryPrimitives.ReadUInt16BigEndian(response) != BindingSuccess)
            return null;

        IPEndPoint? mapped = null;
        // Stops at the declared message length or at the received byte count, whichever is
        // smaller; 60 bytes received with a declared length of 32 gives end = 52.
        var end = Math.Min(response.Length, 20 + BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(2)));
        // Each step skips the 4-byte attribute header plus the value length rounded up to a
        // multiple of 4: a length of 8 advances 12 bytes, and a length of 5 advances 4 + 8 = 12.
        for (var pos = 20; pos + 4 <= end; pos += 4 + ((BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(pos + 2)) + 3) & ~3))
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(pos));
            if (type != XorMappedAddress && type != MappedAddress)
                continue;

            // Value: reserved, family (1 = IPv4, 2 = IPv6), port, address
            var value = response.AsSpan(pos + 4);
            var port = BinaryPrimitives.ReadUInt16BigEndian(value[2..]);
            var address = value.Slice(4, value[1] == 2 ? 16 : 4).ToArray();
            if (type == XorMappedAddress)
            {
                // XOR with the magic cookie followed by the transaction id (response bytes 4..19)
                port ^= (ushort)(MagicCookie >> 16);
                // IPv4 XORs with response bytes 4..7, the cookie alone; IPv6 uses bytes 4..19, the
                // cookie followed by the transaction id.
                for (var i = 0; i < address.Length; i++)
                    address[i] ^= response[4 + i];
                // An XOR-mapped address is returned at once, so it wins over a plain mapped
                // address wherever that appears.
                return new IPEndPoint(new IPAddress(address), port);
            }

            // A plain mapped address is kept only as a fallback; the scan goes on, and a later one
            // replaces it.
            mapped = new IPEndPoint(new IPAddress(address), port);
        }

        return mapped;
    }
}
