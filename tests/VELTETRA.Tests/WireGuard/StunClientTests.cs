/*
 * Tests the STUN client against a small responder on loopback. The responder answers each binding
 * request with the address it saw the request come from, in either the XOR-mapped or the plain
 * mapped form, and records that sender. Tests compare the client's result with that sender, check
 * that a silent server gives null, and that the client moves to the next server after one times
 * out.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Autofac;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using VELTETRA.Networking.WireGuard.DI;
using VELTETRA.Networking.WireGuard.Stun;

namespace VELTETRA.Tests.WireGuard;

public class StunClientTests
{
    /// <summary>
    /// Per-server wait, kept short so the silent-server tests end quickly.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Internal because the interface configurator tests build their container here too.
    /// </summary>
    internal static IContainer BuildContainer()
    {
        var builder = new ContainerBuilder();
        builder.RegisterInstance<ILoggerFactory>(NullLoggerFactory.Instance);
        // Real Logger<T> over NullLoggerFactory, so logging goes through the factory and writes
        // nothing.
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>));
        builder.RegisterModule<WireGuardModule>();
        return builder.Build();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task DiscoverAsync_ReturnsTheAddressTheServerSaw(bool xorMapped)
    {
        using var container = BuildContainer();
        using var server = new StunResponder(xorMapped);

        var mapped = await container.Resolve<IStunClient>().DiscoverAsync([("127.0.0.1", server.Port)], Timeout);

        Assert.NotNull(mapped);
        // The client must report the exact endpoint the server saw, address and port.
        Assert.Equal(server.LastSender, mapped);
    }

    [Fact]
    public async Task DiscoverAsync_ReturnsNullWhenNoServerAnswers()
    {
        // Bound but never read, so requests to it get no answer and the client times out.
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        var mapped = await new StunClient(NullLogger<StunClient>.Instance)
            .DiscoverAsync([("127.0.0.1", (ushort)((IPEndPoint)silent.Client.LocalEndPoint!).Port)], Timeout);

        Assert.Null(mapped);
    }

    [Fact]
    public async Task DiscoverAsync_AsksTheNextServerAfterOneTimesOut()
    {
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var server = new StunResponder(xorMapped: true);

        var mapped = await new StunClient(NullLogger<StunClient>.Instance).DiscoverAsync(
            [("127.0.0.1", (ushort)((IPEndPoint)silent.Client.LocalEndPoint!).Port), ("127.0.0.1", server.Port)], Timeout);

        Assert.Equal(server.LastSender, mapped);
    }

    /// <summary>Answers binding requests on 127.0.0.1 with the sender's address.</summary>
    private sealed class StunResponder : IDisposable
    {
        private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));

        public StunResponder(bool xorMapped)
        {
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var request = await _udp.ReceiveAsync();
                    LastSender = request.RemoteEndPoint;
                    // 32 bytes: the 20-byte STUN header plus one 12-byte attribute.
                    var response = new byte[32];
                    // Binding success response as the message type, then a body length of 12
                    // (4-byte attribute header plus 8-byte value).
                    BinaryPrimitives.WriteUInt16BigEndian(response, 0x0101);
                    BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(2), 12);
                    // Copies the magic cookie and transaction id from the request, so the client
                    // can match the response.
                    request.Buffer.AsSpan(4, 16).CopyTo(response.AsSpan(4));
                    // XOR-MAPPED-ADDRESS or plain MAPPED-ADDRESS, then a value length of 8.
                    BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(20), (ushort)(xorMapped ? 0x0020 : 0x0001));
                    BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(22), 8);
                    // Family byte 1 means IPv4; the byte before it stays zero.
                    response[25] = 1;
                    BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(26), (ushort)LastSender.Port);
                    LastSender.Address.GetAddressBytes().CopyTo(response, 28);
                    if (xorMapped)
                        for (var i = 0; i < 6; i++)
                            response[26 + i] ^= response[4 + (i < 2 ? i : i - 2)];
                    await _udp.SendAsync(response, request.RemoteEndPoint);
                }
            });
        }

        /// <summary>
        /// The OS-chosen port of the responder's socket, for the client's server list.
        /// </summary>
        public ushort Port => (ushort)((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
        public IPEndPoint? LastSender { get; private set; }

        public void Dispose() => _udp.Dispose();
    }
}
