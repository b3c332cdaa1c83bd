/*
 * Runs as an elevated helper that receives a lease manifest over a named pipe and opens one
 * inbound firewall rule per challenged endpoint, each scoped to the Service executable. On each of
 * those ports it binds a socket that sends a reply back only when it receives the exact challenge
 * nonce. ExecuteAsync reads a one-byte command and a length-prefixed JSON manifest, checks the
 * manifest's shape, and passes it to OpenAuthorizedAsync, which fills a Lease with rule names,
 * answer sockets and a stop token. The lease is held until the pipe sends a byte, disconnects, or
 * the lease seconds run out. Disposing it stops the answers, removes each rule, runs a verified
 * sweep, and throws if removal could not be confirmed.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Peldedex.Core.Configuration;
using Peldedex.Service.Firewall;

namespace Peldedex.Service;

/// <summary>
/// The elevated side of an external port test: opens one exact inbound Windows Firewall rule per
/// challenged endpoint for the Service program, answers each endpoint's challenge, and on release
/// closes the answers, removes the rules and confirms none is left.
/// </summary>
internal sealed class TemporaryEndpointHelperCommand(
    IWindowsFirewallManager manager,
    ILogger<TemporaryEndpointHelperCommand> logger)
{
    private readonly IWindowsFirewallManager manager = manager;
    private readonly ILogger<TemporaryEndpointHelperCommand> logger = logger;
    /// <summary>
    /// Upper bound on manifest.LeaseSeconds. It also sets MaximumHelperLifetime: 300 + 60 = 360
    /// seconds for the whole helper run.
    /// </summary>
    internal const int MaximumLeaseSeconds = 300;
    /// <summary>
    /// Upper bound on manifest.Challenges.Count, so a single lease opens at most 64 rules and 64
    /// listening sockets.
    /// </summary>
    internal const int MaximumChallenges = 64;
    /// <summary>
    /// Largest JSON body accepted, 65,536 bytes. It is checked against the length prefix before any
    /// buffer is allocated, so a large prefix can never cause a large allocation.
    /// </summary>
    internal const int MaximumManifestBytes = 64 * 1024;
    /// <summary>
    /// Required length of every nonce string. IsNonce also limits the characters, and TCP answers
    /// read exactly this many bytes because the nonce is ASCII.
    /// </summary>
    private const int NonceLength = 64;

    /// <summary>A lease may last its full term, plus the minute its cleanup may take.</summary>
    internal static readonly TimeSpan MaximumHelperLifetime = TimeSpan.FromSeconds(MaximumLeaseSeconds + 60);

    /// <summary>
    /// The endpoints a profile's own server code binds: every inbound firewall requirement's port
    /// range, resolved against the profile's named ports.
    /// </summary>
    internal static IReadOnlySet<(NetworkProtocol Protocol, int Port)> GetCodeOwnedEndpoints(ServerProfile profile)
    {
        // A set, so requirements that overlap on the same protocol and port produce one entry, not
        // duplicates.
        var endpoints = new HashSet<(NetworkProtocol Protocol, int Port)>();
        foreach (var requirement in profile.Package.FirewallRequirements)
        {
            // Outbound requirements contribute nothing. So do requirements whose port name the
            // profile does not define; the loop skips them rather than failing.
            if (requirement.Direction != FirewallDirection.Inbound ||
                !profile.Network.Ports.TryGetValue(requirement.PortName, out var port))
            {
                continue;
            }

            // Offsets are relative to the named port and the range is inclusive. Port 7777 with
            // offsets 0..2 gives 7777, 7778 and 7779. An EndOffset below StartOffset gives no
            // values at all.
            for (var value = port + requirement.StartOffset; value <= port + requirement.EndOffset; value++)
            {
                // Values shifted outside 1..65535 are dropped one by one, so a range that runs
                // past a boundary still yields its valid ports.
                if (value is >= 1 and <= 65535)
                {
                    endpoints.Add((requirement.Protocol, value));
                }
            }
        }

        return endpoints;
    }

    /// <summary>Reads what <see cref="FirewallBrokerProtocol.BuildTemporaryEndpointOpenRequest"/> wrote after its 'T'.</summary>
    internal static async Task<TemporaryEndpointLeaseManifest> ReadManifestAsync(Stream stream, CancellationToken cancellationToken)
    {
        // The frame is a 4-byte big-endian length followed by exactly that many bytes of JSON,
        // read after the caller has already consumed the command byte.
        var header = new byte[sizeof(int)];
        await FirewallBrokerProtocol.ReadExactlyAsync(stream, header, cancellationToken).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        // Zero, negative (top bit set in the prefix) and anything over 64 KiB are all refused
        // before the body is read.
        if (length is < 1 or > MaximumManifestBytes)
        {
            throw new InvalidDataException("The temporary endpoint manifest is outside its bound.");
        }

        var json = new byte[length];
        await FirewallBrokerProtocol.ReadExactlyAsync(stream, json, cancellationToken).ConfigureAwait(false);
        try
        {
            // A literal JSON null deserializes to null and becomes the same InvalidDataException
            // as every other framing error, so callers need to catch only one type.
            return JsonSerializer.Deserialize<TemporaryEndpointLeaseManifest>(json)
                ?? throw new InvalidDataException("The temporary endpoint manifest is empty.");
        }
        catch (JsonException exception)
        {
            // Wrapping JsonException keeps ExecuteAsync's single catch able to send the message
            // back over the pipe as a failure response.
            throw new InvalidDataException("The temporary endpoint manifest is not valid JSON.", exception);
        }
    }

    /// <summary>
    /// A lease names itself, lasts 1 to 300 seconds and challenges 1 to 64 distinct endpoints, each
    /// with a 64-digit lowercase hex nonce (and reply, when one is set).
    /// </summary>
    internal static void ValidateManifestShape(TemporaryEndpointLeaseManifest manifest)
    {
        // Lease-level checks come first: a non-empty lease id, 1..300 seconds, and 1..64
        // challenges. Any failure throws before the challenges are inspected.
        if (manifest.LeaseId == Guid.Empty ||
            manifest.LeaseSeconds is < 1 or > MaximumLeaseSeconds ||
            manifest.Challenges is null ||
            manifest.Challenges.Count is < 1 or > MaximumChallenges)
        {
            throw new InvalidDataException("The temporary endpoint manifest shape is invalid.");
        }

        // Tracks (protocol, port) pairs so the same endpoint cannot be challenged twice in one
        // lease. One port may still appear once for TCP and once for UDP.
        var seen = new HashSet<(NetworkProtocol, int)>();
        foreach (var challenge in manifest.Challenges)
        {
            // Enum.IsDefined rejects numeric protocol values outside NetworkProtocol, which JSON
            // number binding would otherwise accept. A null reply nonce is allowed;
            // ChallengeAnswer then sends the challenge nonce itself back. The duplicate check
            // comes last, so a pair is only recorded once everything else about the challenge has
            // passed.
            if (challenge is null ||
                challenge.ProfileId == Guid.Empty ||
                !Enum.IsDefined(challenge.Protocol) ||
                challenge.Port is < 1 or > 65535 ||
                !IsNonce(challenge.ChallengeNonce) ||
                (challenge.ExpectedReplyNonce is not null && !IsNonce(challenge.ExpectedReplyNonce)) ||
                !seen.Add((challenge.Protocol, challenge.Port)))
            {
                throw new InvalidDataException("A temporary endpoint challenge is invalid or repeated.");
            }
        }
    }

    /// <summary>
    /// The helper run on its own (the Service's temporary-endpoint command line): reads one
    /// manifest from the Service's pipe, opens it, answers ready, and closes on 'E', on a
    /// disconnect or at the lease deadline.
    /// </summary>
    internal async Task<int> ExecuteAsync(string pipeName, CancellationToken cancellationToken)
    {
        // Started before anything else, so its limit covers connecting, reading the manifest, the
        // lease itself and cleanup.
        using var lifetimeLimit = ElevatedHelperWatchdog.Start(MaximumHelperLifetime);
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // The Service must already be listening on the pipe; the connect gives up after 30
        // seconds.
        await pipe.ConnectAsync(TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
        var command = new byte[1];
        await FirewallBrokerProtocol.ReadExactlyAsync(pipe, command, cancellationToken).ConfigureAwait(false);
        // Only the open-temporary-endpoints command is accepted here. Any other byte gets a
        // failure response and exit code 1, and nothing is opened.
        if (command[0] != FirewallBrokerProtocol.OpenTemporaryEndpoints)
        {
            // Responses are written with CancellationToken.None so the reply is not cut short by
            // the incoming token.
            await FirewallBrokerProtocol.WriteResponseAsync(pipe, false, "The temporary endpoint request is invalid.", CancellationToken.None).ConfigureAwait(false);
            return 1;
        }

        TemporaryEndpointLeaseManifest manifest;
        try
        {
            // The shape is checked here so its errors go back to the Service as a response.
            // OpenAuthorizedAsync checks it again on its own.
            manifest = await ReadManifestAsync(pipe, cancellationToken).ConfigureAwait(false);
            ValidateManifestShape(manifest);
        }
        catch (InvalidDataException exception)
        {
            await FirewallBrokerProtocol.WriteResponseAsync(pipe, false, exception.Message, CancellationToken.None).ConfigureAwait(false);
            return 1;
        }

        // Rules are scoped to the Service executable beside this helper, not to the helper process
        // itself.
        var servicePath = Path.Combine(AppContext.BaseDirectory, "Peldedex.Service.exe");
        // await using disposes the lease on every exit from this block, cancellation included.
        // Disposal stops the answers, removes the rules and verifies. If cleanup cannot be
        // confirmed, its exception leaves ExecuteAsync.
        await using (var lease = await OpenAuthorizedAsync(manifest, servicePath, cancellationToken).ConfigureAwait(false))
        {
            // Ready is sent only after every rule exists and every answer socket is bound, because
            // OpenAuthorizedAsync returns only then.
            await FirewallBrokerProtocol.WriteResponseAsync(pipe, true, "Exact temporary external endpoints are ready.", CancellationToken.None).ConfigureAwait(false);
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source ends the wait at the lease deadline. For example, LeaseSeconds 120
            // keeps the rules for at most about two minutes after ready.
            deadline.CancelAfter(TimeSpan.FromSeconds(manifest.LeaseSeconds));
            try
            {
                // Any single byte (its value is not checked), a zero-byte read on disconnect, or
                // the deadline ends the lease. The deadline's cancellation is swallowed so cleanup
                // proceeds normally; a cancelled outer token still propagates after disposal.
                await pipe.ReadAsync(command, deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
            }
        }

        // After a disconnect there is no one to tell, so the closed-and-verified message is
        // written only while the pipe is still connected.
        if (pipe.IsConnected)
        {
            await FirewallBrokerProtocol.WriteResponseAsync(pipe, true, "Exact temporary external endpoints were closed and verified.", CancellationToken.None).ConfigureAwait(false);
        }

        return 0;
    }

    /// <summary>
    /// Opens the manifest's endpoints for <paramref name="servicePath"/>. Whatever opened before a
    /// failure is closed again before the failure surfaces.
    /// </summary>
    internal async Task<IAsyncDisposable> OpenAuthorizedAsync(
        TemporaryEndpointLeaseManifest manifest,
        string servicePath,
        CancellationToken cancellationToken)
    {
        // Checked again so this method enforces the shape rules whatever path reached it.
        ValidateManifestShape(manifest);
        // The lease exists before any rule, so a failure partway through can dispose it and undo
        // whatever had already opened.
        var lease = new Lease(this, manifest, servicePath);
        try
        {
            foreach (var challenge in manifest.Challenges)
            {
                // The rule name is built from profile, protocol, port and lease id.
                var name = FirewallCommand.GetTemporaryEndpointRuleName(challenge.ProfileId, challenge.Protocol, challenge.Port, manifest.LeaseId);
                // Every protocol other than Udp maps to TCP. The shape check has already limited
                // Protocol to defined values.
                var protocol = challenge.Protocol == NetworkProtocol.Udp ? "UDP" : "TCP";
                // The name is recorded before the rule is ensured, so a rule that fails partway
                // through is still tried for removal during cleanup.
                lease.RuleNames.Add(name);
                // Each rule covers exactly one port (start and end are equal) for the Service path
                // only. All three network profiles are listed, so the rule applies on any network
                // type.
                await manager.EnsureInboundRuleAsync(
                    new FirewallRulePlan(name, servicePath, protocol, challenge.Port, challenge.Port, true)
                    {
                        ExactNetworkProfiles = FirewallNetworkProfileMask.Domain | FirewallNetworkProfileMask.Private | FirewallNetworkProfileMask.Public,
                    },
                    cancellationToken).ConfigureAwait(false);
                // The answer socket binds only after its rule exists. If the bind fails, for
                // example because the port is held, the catch disposes the lease.
                lease.Answers.Add(ChallengeAnswer.Start(challenge, lease.Stopping.Token));
            }
        }
        catch
        {
            // Disposal removes every recorded rule. If that cleanup itself throws
            // TemporaryEndpointCleanupUnconfirmedException, that exception leaves this method
            // instead of the original one.
            await lease.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        logger.LogInformation("Opened {Count} temporary external endpoint(s) for lease {LeaseId}", manifest.Challenges.Count, manifest.LeaseId);
        return lease;
    }

    /// <summary>
    /// Exactly 64 characters, each 0-9 or a-f. Null, uppercase hex and any other length are
    /// rejected.
    /// </summary>
    private static bool IsNonce(string? value) =>
        value is { Length: NonceLength } && value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Holds everything one lease opened: rule names in creation order, live answers, and the token
    /// that stops their loops. Disposal undoes all of it and verifies the result.
    /// </summary>
    private sealed class Lease(TemporaryEndpointHelperCommand owner, TemporaryEndpointLeaseManifest manifest, string servicePath) : IAsyncDisposable
    {
        internal readonly List<string> RuleNames = [];
        internal readonly List<ChallengeAnswer> Answers = [];
        /// <summary>
        /// Cancelled first on disposal so accept and receive loops stop before their sockets are
        /// closed.
        /// </summary>
        internal readonly CancellationTokenSource Stopping = new();

        public async ValueTask DisposeAsync()
        {
            // Cancel before closing sockets. A loop still awaiting when its socket closes gets
            // ObjectDisposedException or SocketException, which it also swallows.
            await Stopping.CancelAsync().ConfigureAwait(false);
            foreach (var answer in Answers)
            {
                answer.Dispose();
            }

            // Only the first failure is kept. Removal continues for the remaining rules, so one
            // failing rule does not leave the others open.
            Exception? failure = null;
            foreach (var name in RuleNames)
            {
                try
                {
                    // CancellationToken.None, so cleanup finishes even when the request that
                    // opened the lease was cancelled.
                    await owner.manager.RemoveRuleAsync(name, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    failure ??= exception;
                }
            }

            try
            {
                // A second sweep removes any temporary rule of this program that is still listed,
                // so the count of leftovers confirms the cleanup.
                var leftover = await owner.manager.RemoveVerifiedTemporaryRulesAsync(servicePath, CancellationToken.None).ConfigureAwait(false);
                // A nonzero count means rules outlived the per-name removal and were removed only
                // by the sweep. This is logged as a warning, not treated as a failure.
                if (leftover > 0)
                {
                    owner.logger.LogWarning("Removed {Count} leftover temporary external endpoint rule(s)", leftover);
                }
            }
            catch (Exception exception)
            {
                failure ??= exception;
            }

            // Disposed only after every answer has been cancelled and closed.
            Stopping.Dispose();
            if (failure is not null)
            {
                // The exception carries each distinct profile id in the lease and the first
                // failure as its inner exception. For example, three challenges across two
                // profiles give two ids.
                throw new TemporaryEndpointCleanupUnconfirmedException(
                    manifest.Challenges.Select(challenge => challenge.ProfileId).Distinct().ToArray(),
                    "Peldedex could not confirm that the temporary external test rules were removed.",
                    failure);
            }
        }
    }

    /// <summary>
    /// One endpoint's answer: a TCP connection or UDP datagram carrying the challenge nonce gets
    /// the reply back; anything else gets nothing.
    /// </summary>
    private sealed class ChallengeAnswer : IDisposable
    {
        /// <summary>
        /// The listening or datagram socket for one endpoint. Disposing it ends all answers on that
        /// port.
        /// </summary>
        private readonly Socket socket;

        private ChallengeAnswer(Socket socket) => this.socket = socket;

        internal static ChallengeAnswer Start(TemporaryEndpointChallenge challenge, CancellationToken stopping)
        {
            var udp = challenge.Protocol == NetworkProtocol.Udp;
            var socket = udp
                ? new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
                : new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Makes the bind fail if another socket already holds the port, instead of sharing it.
            socket.ExclusiveAddressUse = true;
            // Bound on every IPv4 address so external probes that pass the new rule can reach it.
            socket.Bind(new IPEndPoint(IPAddress.Any, challenge.Port));
            // Nonces are lowercase hex, so ASCII encoding gives one byte per character: 64 bytes
            // each.
            var nonce = Encoding.ASCII.GetBytes(challenge.ChallengeNonce);
            var reply = Encoding.ASCII.GetBytes(challenge.ExpectedReplyNonce ?? challenge.ChallengeNonce);
            if (udp)
            {
                // Fire-and-forget. The loop ends on the stopping token or when Dispose closes the
                // socket.
                _ = AnswerDatagramsAsync(socket, nonce, reply, stopping);
            }
            else
            {
                // Up to 8 connections may wait to be accepted.
                socket.Listen(8);
                _ = AnswerConnectionsAsync(socket, nonce, reply, stopping);
            }

            return new ChallengeAnswer(socket);
        }

        public void Dispose() => socket.Dispose();

        private static async Task AnswerDatagramsAsync(Socket socket, byte[] nonce, byte[] reply, CancellationToken stopping)
        {
            // A datagram matches only if its whole payload equals the 64-byte nonce.
            var buffer = new byte[512];
            try
            {
                while (!stopping.IsCancellationRequested)
                {
                    // The IPEndPoint argument only sets the address family; the actual sender
                    // comes back in RemoteEndPoint.
                    var received = await socket.ReceiveFromAsync(buffer, new IPEndPoint(IPAddress.Any, 0), stopping).ConfigureAwait(false);
                    if (buffer.AsSpan(0, received.ReceivedBytes).SequenceEqual(nonce))
                    {
                        // The reply goes only to the sender of the matching datagram. Non-matching
                        // datagrams get no answer at all.
                        await socket.SendToAsync(reply, received.RemoteEndPoint, stopping).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or SocketException)
            {
            }
        }

        private static async Task AnswerConnectionsAsync(Socket listener, byte[] nonce, byte[] reply, CancellationToken stopping)
        {
            try
            {
                while (!stopping.IsCancellationRequested)
                {
                    // Each accepted connection is answered on its own task, so one slow client
                    // does not hold up the next accept.
                    var connection = await listener.AcceptAsync(stopping).ConfigureAwait(false);
                    _ = AnswerConnectionAsync(connection, nonce, reply, stopping);
                }
            }
            catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or SocketException)
            {
            }
        }

        private static async Task AnswerConnectionAsync(Socket connection, byte[] nonce, byte[] reply, CancellationToken stopping)
        {
            // Both the connection and its timeout source are disposed whatever the outcome.
            using (connection)
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopping))
            {
                // Each client gets 10 seconds to send its bytes and receive the reply, or less if
                // the lease stops sooner.
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                try
                {
                    // Created without socket ownership, so closing the socket is left to the using
                    // above.
                    await using var stream = new NetworkStream(connection);
                    var received = new byte[nonce.Length];
                    // Reads exactly the nonce's length. A short send or an early close throws, the
                    // exception is swallowed, and nothing is sent.
                    await FirewallBrokerProtocol.ReadExactlyAsync(stream, received, timeout.Token).ConfigureAwait(false);
                    // A mismatch closes the connection with no reply, so the client learns only
                    // that the port accepted a connection.
                    if (received.AsSpan().SequenceEqual(nonce))
                    {
                        await stream.WriteAsync(reply, timeout.Token).ConfigureAwait(false);
                    }
                }
                catch (Exception exception) when (exception is OperationCanceledException or IOException or SocketException or EndOfStreamException)
                {
                }
            }
        }
    }
}
