/*
 * Client, running inside the service process, that asks the console owner for its status over a
 * named pipe. The constructor opens the retained payload, the session key and a lease on its own
 * process. It checks that the binding matches this root and generation, that the owner runs the
 * payload executable, and that the caller is this root's Service executable. A failure part way
 * through releases whatever was already opened. Each GetStatusAsync call runs a hello, challenge,
 * request and status exchange signed with the session key, while ConsoleOwnerClientLifetime keeps
 * the resources alive until disposal.
 */
using System.IO.Pipes;
using Peldedex.Core.Paths;
using Peldedex.Core.Updates;
using Peldedex.Service.Hosting;

namespace Peldedex.Service.ConsoleOwner;

internal sealed class ConsoleOwnerStatusClient : IAsyncDisposable, IDisposable
{
    private const int ControlMaximumBytes = 4096;
    private const int ClientMaximumBytes = 65_536;
    private readonly ConsoleOwnerPayloadLease _payload;
    private readonly ConsoleOwnerSessionStore.SessionKey _key;
    private readonly ConsoleOwnerBinding _binding;
    private readonly ConsoleOwnerProcessIdentity _owner;
    private readonly ConsoleOwnerProcessIdentity _service;
    private readonly ConsoleOwnerPeerLease _serviceLease;
    private readonly ConsoleOwnerClientLifetime _lifetime;
    /// <summary>
    /// Revision and owner clock from the last accepted status, handed to ValidateStatus on the next
    /// call. The clock starts at 0, and the revision starts at the receipt's value when the client
    /// is constructed.
    /// </summary>
    private long _lastRevision;
    private ulong _lastOwnerClock;

    internal ConsoleOwnerStatusClient(
        PeldedexPaths paths,
        ConsoleOwnerBinding binding,
        PeldedexUpdateEndpoint endpoint,
        CancellationToken admissionToken)
    {
        admissionToken.ThrowIfCancellationRequested();
        _binding = binding;
        ConsoleOwnerJson.Validate(binding);
        // _payload is assigned before the try, so the catch below can dispose it without a null
        // check.
        _payload = ConsoleOwnerPayloadStore.OpenRetained(paths, binding.NativeGenerationSha256, endpoint, admissionToken);
        try
        {
            admissionToken.ThrowIfCancellationRequested();
            if (binding.Root != paths.RootDirectory || binding.NativeGenerationSha256 != _payload.GenerationSha256)
                throw new InvalidDataException("Console-owner client generation/root mismatch.");
            // The store rechecks root and account. The key stays open for the client's lifetime
            // and is zeroed only when the lifetime is disposed.
            _key = new ConsoleOwnerSessionStore(paths).OpenSessionKey(binding);
            admissionToken.ThrowIfCancellationRequested();
            _owner = _key.Receipt.Owner;
            if (!string.Equals(_owner.Image, _payload.Executable, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Console-owner client received a different generation identity.");
            var reader = new WindowsKernelProcessIdentityReader();
            admissionToken.ThrowIfCancellationRequested();
            using IKernelProcessIdentityHandle proof = reader.Open(checked((uint)Environment.ProcessId));
            KernelProcessIdentitySnapshot service = proof.ReadIdentity();
            _service = new ConsoleOwnerProcessIdentity(
                service.ProcessId,
                service.StartedAtFileTimeUtc,
                service.SessionId,
                service.ExecutablePath);
            if (!string.Equals(
                _service.Image,
                Path.Combine(paths.RootDirectory, "App", "Service", "Peldedex.Service.exe"),
                StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Only this root's exact Service may query console-owner status.");
            _serviceLease = ConsoleOwnerPeerLease.RequireExact(_service.Pid, _service, reader);
            admissionToken.ThrowIfCancellationRequested();
            _lastRevision = _key.Receipt.Revision;
            // From here on the lifetime object owns the service lease, the key and the payload,
            // and releases them when disposed.
            _lifetime = new ConsoleOwnerClientLifetime(() =>
            {
                _serviceLease.Dispose();
                _key.Dispose();
                _payload.Dispose();
            });
        }
        catch
        {
            _serviceLease?.Dispose();
            _key?.Dispose();
            _payload.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Every call enters the lifetime first, so requests and disposal are coordinated through
    /// ConsoleOwnerClientLifetime. The whole exchange is cancelled after 30 seconds or when the
    /// request token fires.
    /// </summary>
    internal async Task<ConsoleOwnerStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        using ConsoleOwnerClientLifetime.RequestLease requestLifetime =
            await _lifetime.EnterAsync(cancellationToken).ConfigureAwait(false);
        _serviceLease.Recheck();
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(requestLifetime.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        // The pipe name is derived from the binding, and the connection is limited to the current
        // user. RequireServer then ties the server end to the recorded owner identity.
        using var pipe = new NamedPipeClientStream(
            ".",
            ConsoleOwnerCommand.PipeName(_binding),
            PipeDirection.InOut,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await pipe.ConnectAsync(deadline.Token).ConfigureAwait(false);
        using ConsoleOwnerPeerLease owner = ConsoleOwnerPeerLease.RequireServer(pipe, _owner);
        Guid requestId = Guid.NewGuid();
        string bindingHash = ConsoleOwnerJson.BindingHash(_binding);
        // Hello carries a fresh request id and this service's identity, signed with the session
        // key. Both control frames are capped at 4096 bytes.
        var hello = new ConsoleOwnerHello(1, _binding.SessionId, bindingHash, requestId, _service);
        await ConsoleOwnerProtocol.WriteFrameAsync(
            pipe, ConsoleOwnerProtocol.Sign(ConsoleOwnerMessageKind.Hello, hello, _key.Key),
            ControlMaximumBytes, deadline.Token).ConfigureAwait(false);
        byte[] frame = await ConsoleOwnerProtocol.ReadFrameAsync(
            pipe, ControlMaximumBytes, deadline.Token).ConfigureAwait(false);
        ConsoleOwnerChallenge challenge = ConsoleOwnerProtocol.Verify<ConsoleOwnerChallenge>(
            ConsoleOwnerMessageKind.Challenge, frame, _key.Key);
        // Tick count taken at the moment of checking, passed to ValidateChallenge together with
        // the expected request id.
        ulong clock = NativeMethods.GetTickCount64();
        string ownerEpoch = ConsoleOwnerJson.OwnerEpoch(_binding, _owner);
        ConsoleOwnerProtocol.ValidateChallenge(challenge, _binding, _owner, requestId, clock);
        // The owner peer is rechecked after each verified message from the server.
        owner.Recheck();
        // The request echoes the challenge's nonce and deadline and names the owner epoch.
        var request = new ConsoleOwnerRequest(
            1, _binding.SessionId, bindingHash, requestId, challenge.Nonce,
            ownerEpoch, challenge.DeadlineMilliseconds, ConsoleOwnerOperation.GetStatus);
        await ConsoleOwnerProtocol.WriteFrameAsync(
            pipe, ConsoleOwnerProtocol.Sign(ConsoleOwnerMessageKind.Request, request, _key.Key),
            ControlMaximumBytes, deadline.Token).ConfigureAwait(false);
        // The status reply may be up to 64 KiB, larger than the control frames.
        frame = await ConsoleOwnerProtocol.ReadFrameAsync(
            pipe, ClientMaximumBytes, deadline.Token).ConfigureAwait(false);
        ConsoleOwnerStatusReply reply = ConsoleOwnerProtocol.Verify<ConsoleOwnerStatusReply>(
            ConsoleOwnerMessageKind.Status, frame, _key.Key);
        owner.Recheck();
        ConsoleOwnerStatus status = reply.Status;
        ConsoleOwnerProtocol.ValidateStatus(reply, challenge, _binding, _owner, _lastRevision, _lastOwnerClock);
        // Stored only after ValidateStatus returns, so a rejected reply leaves the previous values
        // in place for the next check.
        _lastRevision = status.ReceiptRevision;
        _lastOwnerClock = status.OwnerMilliseconds;
        return status;
    }

    /// <summary>
    /// Both dispose paths go through the lifetime, which runs the release callback set up in the
    /// constructor.
    /// </summary>
    public void Dispose() => _lifetime.Dispose();
    public ValueTask DisposeAsync() => _lifetime.DisposeAsync();
}
