/*
 * Runs NatPmpPcpManagedPortsRouterDriver against a UDP responder on loopback that speaks only
 * NAT-PMP. The router address in the configuration points at this machine, and the transport is
 * aimed at the responder's port. The driver detects the gateway, maps and releases rules, and
 * keeps leases in a PortMappingLeaseStore under a temporary home. The responder's Mappings
 * dictionary is the gateway's own view, so tests compare it with what the driver reads back and
 * with the stored leases.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Paths;
using Peldedex.Service.ManagedPorts;

namespace Peldedex.Tests.Service;

public sealed class PortMappingTests : IDisposable
{
    /// <summary>
    /// A NAT-PMP-only gateway on 127.0.0.1: refuses PCP by version, answers the external-address
    /// probe, grants and releases mappings. Port <see cref="Displaced"/> is granted under another
    /// outside port.
    /// </summary>
    private sealed class NatPmpStandIn : IDisposable
    {
        internal const int Displaced = 27020;
        private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
        /// <summary>
        /// Keyed by request opcode and internal port, so the same port mapped over two protocols
        /// gets two entries. Writes are locked because the serving loop runs on its own task.
        /// </summary>
        internal readonly Dictionary<(byte Op, int Port), uint> Mappings = [];

        /// <summary>
        /// Serving starts in the constructor on a pool thread and is never awaited. The loop ends
        /// when Dispose closes the socket and the pending receive throws.
        /// </summary>
        public NatPmpStandIn() => _ = Task.Run(ServeAsync);

        public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

        private async Task ServeAsync()
        {
            while (true)
            {
                UdpReceiveResult received;
                try { received = await _udp.ReceiveAsync(); }
                catch (Exception) { return; }
                byte[] request = received.Buffer;
                byte[] answer;
                // Requests are sorted by their first two bytes. A nonzero version byte gets the
                // fixed refusal, opcode 0 gets the fixed external-address reply, and any other
                // opcode is a mapping request.
                if (request[0] != 0)
                    answer = [0, 128, 0, 1, 0, 0, 0, 1];
                else if (request[1] == 0)
                    answer = [0, 128, 0, 0, 0, 0, 0, 1, 127, 0, 0, 1];
                else
                {
                    // The internal port sits big-endian at offset 4 and the requested lifetime at
                    // offset 8. A lifetime of 0 removes the entry and reports external port 0.
                    int port = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(4));
                    uint lifetime = BinaryPrimitives.ReadUInt32BigEndian(request.AsSpan(8));
                    // Worked cases: port 2456 is granted as 2456, while Displaced 27020 comes back
                    // as 27021. Granted lifetimes are capped at 3600 seconds, and that capped
                    // value is what the reply echoes.
                    int external = lifetime == 0 ? 0 : port == Displaced ? port + 1 : port;
                    lock (Mappings)
                    {
                        if (lifetime == 0) Mappings.Remove((request[1], port));
                        else Mappings[(request[1], port)] = lifetime = Math.Min(lifetime, 3600);
                    }
                    answer = new byte[16];
                    // The reply opcode is the request opcode plus 128, and the reply carries the
                    // internal port, external port and lifetime at offsets 8, 10 and 12.
                    answer[1] = (byte)(128 + request[1]);
                    BinaryPrimitives.WriteUInt16BigEndian(answer.AsSpan(8), (ushort)port);
                    BinaryPrimitives.WriteUInt16BigEndian(answer.AsSpan(10), (ushort)external);
                    BinaryPrimitives.WriteUInt32BigEndian(answer.AsSpan(12), lifetime);
                }
                await _udp.SendAsync(answer, received.RemoteEndPoint);
            }
        }

        public void Dispose() => _udp.Dispose();
    }

    private readonly string _home = Path.Combine(Path.GetTempPath(), "peldedex-portmap-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Created before the driver, because the driver's transport is pointed at the gateway's bound
    /// port.
    /// </summary>
    private readonly NatPmpStandIn _gateway = new();
    private readonly NatPmpPcpManagedPortsRouterDriver _driver;
    private readonly PortMappingLeaseStore _leases;

    // The router address in the settings names this machine.
    private static readonly ManagedPortsConfiguration Configuration = new() { Enabled = true, RouterAddress = "127.0.0.1" };

    public PortMappingTests()
    {
        PeldedexPaths paths = PeldedexPaths.Discover(AppContext.BaseDirectory, _home);
        paths.EnsureDirectories();
        _leases = new PortMappingLeaseStore(paths);
        _driver = new NatPmpPcpManagedPortsRouterDriver(
            new PortMappingClient(new UdpPortMappingTransport(_gateway.Port)), _leases, TimeProvider.System);
    }

    public void Dispose()
    {
        _gateway.Dispose();
        Directory.Delete(_home, recursive: true);
    }

    [Fact]
    public async Task NatPmpGatewayMapsEachPortOfARangeAndReleasesThem()
    {
        ManagedPortsRouterDetection detection = await _driver.DetectAsync(Configuration, null, CancellationToken.None);
        Assert.True(detection.IsConfident, detection.Detail);
        Assert.Contains("NAT-PMP", detection.Detail);

        await _driver.ApplyRulesAsync(Configuration, null,
            [new ManagedPortRule("*Valheim", 2456, 2457, NetworkProtocol.Udp, "127.0.0.1", true)], CancellationToken.None);

        // The two-port UDP range becomes one mapping per port, both under opcode 1.
        Assert.Equal([(byte)1, (byte)1], _gateway.Mappings.Keys.Select(key => key.Op));
        IReadOnlyList<ManagedPortRule> rules = await _driver.ReadRulesAsync(Configuration, null, CancellationToken.None);
        Assert.Equal([2456, 2457], rules.Select(rule => rule.StartPort).Order());
        // Every lease stored for the gateway records the capped 3600-second lifetime.
        Assert.All(await _leases.ForGatewayAsync("127.0.0.1", CancellationToken.None),
            lease => Assert.Equal(3600u, lease.LifetimeSeconds));

        // Applying an empty rule set releases everything mapped before, leaving both the gateway's
        // table and the driver's read-back empty.
        await _driver.ApplyRulesAsync(Configuration, null, [], CancellationToken.None);
        Assert.Empty(_gateway.Mappings);
        Assert.Empty(await _driver.ReadRulesAsync(Configuration, null, CancellationToken.None));
    }

    [Fact]
    public async Task AGrantUnderAnotherOutsidePortIsReleasedAndNothingIsKept()
    {
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => _driver.ApplyRulesAsync(Configuration, null,
            [new ManagedPortRule("*Game", NatPmpStandIn.Displaced, NatPmpStandIn.Displaced, NetworkProtocol.Tcp, "127.0.0.1", true)],
            CancellationToken.None));

        // The granted outside port 27021 does not match the requested 27020, so the driver fails
        // and names it. The gateway table is empty afterwards and no lease is stored.
        Assert.Contains("outside port 27021", failure.Message);
        Assert.Empty(_gateway.Mappings);
        Assert.Empty(await _leases.ForGatewayAsync("127.0.0.1", CancellationToken.None));
    }
}
