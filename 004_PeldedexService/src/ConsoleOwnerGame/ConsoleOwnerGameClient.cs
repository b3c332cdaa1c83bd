/*
 * Admits a per-binding client through which the current Service process talks to a retained game
 * owner process over a named pipe, and tracks what that owner reports so its state can only move
 * forward. Open validates the binding, claims a slot in a process-wide registry, opens the
 * payload, session key and peer leases, and undoes all of that if any step fails. Each exchange,
 * finalization read and retirement is serialized by one semaphore; an exchange runs hello,
 * challenge, request and status, plus a final acknowledgment when finalizing.
 * ConsoleOwnerGameClientState holds the last accepted owner state and rejects regressions.
 * Retirement releases everything once the owner's exit is proven.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Peldedex.Core.Paths;
using Peldedex.Core.Updates;
using Peldedex.Service.ConsoleOwner;
using Peldedex.Service.Hosting;

namespace Peldedex.Service.ConsoleOwnerGame;

/// <summary>
/// The constructor is private and only Open calls it, so every client reaches callers already
/// registered and fully admitted.
/// </summary>
internal sealed class ConsoleOwnerGameClient
{
  /// <summary>
  /// Open refuses a new client once the registry holds this many entries, counted across all
  /// bindings in the process.
  /// </summary>
  internal const int MaximumRetainedClients = 32;
  /// <summary>
  /// Every read and write of Retained, in Open, its failure path and retirement, happens under this
  /// lock.
  /// </summary>
  private static readonly object RegistryGate = new();
  /// <summary>
  /// Keyed by binding hash, so at most one client per binding is registered; a second Open for the
  /// same binding fails while the first is retained.
  /// </summary>
  private static readonly Dictionary<string, ConsoleOwnerGameClient> Retained = [];
  /// <summary>
  /// GetTickCount64 returns milliseconds since system start; these values are the `now` passed to
  /// challenge validation and the finalization budget calculations.
  /// </summary>
  [DllImport("kernel32.dll", EntryPoint = "GetTickCount64")]
  [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
  private static extern ulong ClientNow();
  private readonly ConsoleOwnerBinding binding;
  private readonly string registryKey;
  /// <summary>
  /// One slot only: exchanges and retirement wait for it, finalization reads take it without
  /// waiting, so the mutable fields below are not changed concurrently by those paths.
  /// </summary>
  private readonly SemaphoreSlim requests = new(1, 1);
  /// <summary>
  /// The fields from payload through state stay null until Open fills them; RequireAdmitted refuses
  /// to proceed while any of them is null.
  /// </summary>
  private ConsoleOwnerPayloadLease? payload;
  private ConsoleOwnerGameSessionStore.SessionKey? key;
  private ConsoleOwnerPeerLease? ownerLease;
  private ConsoleOwnerPeerLease? serviceLease;
  private ConsoleOwnerProcessIdentity? service;
  private ConsoleOwnerGameClientState? state;
  /// <summary>
  /// admitted is set last in Open; retirementAttempted is set before retirement disposes anything,
  /// so a retirement that fails part way leaves the client unusable and is not retried; retired is
  /// set only after registry removal.
  /// </summary>
  private bool admitted;
  private bool retirementAttempted;
  private bool retired;
  /// <summary>
  /// Holds the verified FinalizeStop reply; it is stored before the acknowledgment is prepared, so
  /// it survives even when that step or the write fails.
  /// </summary>
  private ConsoleOwnerGameStatusReply? finalizationCompletion;
  /// <summary>
  /// Set just before the acknowledgment write starts, so true means the write was begun, not that
  /// it completed.
  /// </summary>
  private bool finalizationAckWriteInvoked;
  private ConsoleOwnerGameClient(ConsoleOwnerBinding binding)
  {
    this.binding = binding;
    // Computed once so registration and both removal paths use the same key.
    this.registryKey = ConsoleOwnerJson.BindingHash(binding);
  }

  internal static ConsoleOwnerGameClient Open(PeldedexPaths paths, ConsoleOwnerBinding binding, PeldedexUpdateEndpoint endpoint, CancellationToken admissionToken)
  {
    // All validation happens before registration, so invalid input never occupies a registry slot.
    ConsoleOwnerJson.Validate(binding);
    ConsoleOwnerCommand.RequireOrdinaryUser(binding);
    if (binding.Root != paths.RootDirectory)
      throw new InvalidDataException("Game client root differs from its binding.");
    admissionToken.ThrowIfCancellationRequested();
    ConsoleOwnerGameClient client = new(binding);
    // The capacity check and TryAdd share one lock; TryAdd returns false when the binding hash is
    // already present.
    lock (RegistryGate)
    {
      if (Retained.Count >= MaximumRetainedClients || !Retained.TryAdd(client.registryKey, client))
        throw new InvalidOperationException("Game client session is already retained or capacity refused.");
    }

    // This throw is outside the try, so a refused registration never reaches the cleanup below,
    // which could otherwise remove another client's entry.
    try
    {
      client.payload = ConsoleOwnerPayloadStore.OpenRetained(
        paths, binding.NativeGenerationSha256, endpoint, admissionToken);
      admissionToken.ThrowIfCancellationRequested();
      client.key = new ConsoleOwnerGameSessionStore(paths).OpenSessionKey(binding);
      ConsoleOwnerGameReceipt receipt = client.key.Receipt;
      ConsoleOwnerGameContract.Validate(receipt);
      // The signed receipt must name this exact binding, its owner image must equal the payload
      // executable ignoring case, and the payload generation must equal the binding's.
      if (receipt.Binding != binding
        || !string.Equals(receipt.Owner.Image, client.payload.Executable, StringComparison.OrdinalIgnoreCase)
        || client.payload.GenerationSha256 != binding.NativeGenerationSha256)
      {
        throw new InvalidDataException("Game client signed generation/session differs.");
      }

      // Reads the identity of the process running this code, via a checked conversion of its
      // process id to uint.
      WindowsKernelProcessIdentityReader reader = new();
      using (IKernelProcessIdentityHandle read = reader.Open(checked((uint)Environment.ProcessId)))
      {
        KernelProcessIdentitySnapshot observed = read.ReadIdentity();
        client.service = new(
          observed.ProcessId, observed.StartedAtFileTimeUtc, observed.SessionId, observed.ExecutablePath);
        // This process must be running, be in the binding's Windows session, and be the Service
        // executable under the root's App\Service folder, compared ignoring case.
        if (!observed.IsRunning
          || observed.SessionId != binding.WindowsSession
          || !string.Equals(
            observed.ExecutablePath,
            Path.Combine(paths.RootDirectory, "App", "Service", "Peldedex.Service.exe"),
            StringComparison.OrdinalIgnoreCase))
        {
          throw new UnauthorizedAccessException("Only the exact current Service may query a retained game owner.");
        }
      }

      ConsoleOwnerProcessIdentity trustedService = client.service
        ?? throw new InvalidDataException("Actual Service identity unavailable.");
      // Both peers are pinned to their full identities here; the Recheck calls in later methods
      // test that the same processes are still in place.
      client.serviceLease = ConsoleOwnerPeerLease.RequireExact(trustedService.Pid, trustedService, reader);
      client.ownerLease = ConsoleOwnerPeerLease.RequireExact(receipt.Owner.Pid, receipt.Owner, reader);
      admissionToken.ThrowIfCancellationRequested();
      // The state constructor throws unless the receipt is Running or Held with a child, so
      // admitted is set only for such sessions.
      client.state = new(receipt);
      client.admitted = true;
      return client;
    }
    catch
    {
      // Removes the entry only while it still refers to this client object.
      lock (RegistryGate)
      {
        if (Retained.TryGetValue(client.registryKey, out ConsoleOwnerGameClient? registered)
          && ReferenceEquals(registered, client))
        {
          Retained.Remove(client.registryKey);
        }
      }

      // Disposed in reverse order of acquisition; each may still be null depending on how far Open
      // got.
      client.ownerLease?.Dispose();
      client.serviceLease?.Dispose();
      client.key?.Dispose();
      client.payload?.Dispose();
      throw;
    }
  }

  /// <summary>
  /// The three public operations differ only in which preparation method the exchange uses for the
  /// request.
  /// </summary>
  internal Task<ConsoleOwnerGameStatus> GetStatusAsync(CancellationToken token)
    => ExchangeAsync(ConsoleOwnerGameOperation.GetStatus, token);
  internal Task<ConsoleOwnerGameStatus> RequestSaveAndExitAsync(CancellationToken token)
    => ExchangeAsync(ConsoleOwnerGameOperation.RequestSaveAndExit, token);
  internal Task<ConsoleOwnerGameStatus> FinalizeStopAsync(CancellationToken token)
    => ExchangeAsync(ConsoleOwnerGameOperation.FinalizeStop, token);

  /// <summary>
  /// Runs one signed exchange: connect, verify the pipe server is the owner, send hello, verify the
  /// challenge, send the request, verify and apply the status reply, and for FinalizeStop send a
  /// signed acknowledgment. Any failed check throws and leaves state as Observe last set it.
  /// </summary>
  private async Task<ConsoleOwnerGameStatus> ExchangeAsync(ConsoleOwnerGameOperation operation, CancellationToken token)
  {
    // If the wait is cancelled it throws before the try, so the finally never releases a slot this
    // call did not take.
    await this.requests.WaitAsync(token).ConfigureAwait(false);
    try
    {
      // After RequireAdmitted passes, the null-forgiving reads below cannot see null.
      this.RequireAdmitted();
      ConsoleOwnerGameClientState currentState = this.state!;
      ConsoleOwnerGameSessionStore.SessionKey currentKey = this.key!;
      ConsoleOwnerPeerLease currentOwner = this.ownerLease!;
      ConsoleOwnerPeerLease currentService = this.serviceLease!;
      currentService.Recheck();
      currentOwner.Recheck();
      // The whole exchange, including connecting, is capped at 30 seconds and also ends when the
      // caller's token is cancelled.
      using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
      deadline.CancelAfter(TimeSpan.FromSeconds(30));
      // Connects to a local pipe whose name comes from the binding; CurrentUserOnly limits the
      // connection to a pipe server owned by the current user.
      NamedPipeClientStream pipe = new(
        ".",
        ConsoleOwnerGameCommand.PipeName(this.binding),
        PipeDirection.InOut,
        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
      await using (pipe.ConfigureAwait(false))
      {
        await pipe.ConnectAsync(deadline.Token).ConfigureAwait(false);
        using ConsoleOwnerPeerLease connectedOwner = ConsoleOwnerPeerLease.RequireServer(pipe, currentState.Owner);
        // A fresh request id per exchange; it goes into the hello and ValidateChallenge checks the
        // challenge against it.
        Guid requestId = Guid.NewGuid();
        ConsoleOwnerGameHello hello = new(
          2,
          currentState.Target,
          requestId,
          this.service!);
        await ConsoleOwnerGameProtocol.WriteFrameAsync(
          pipe,
          ConsoleOwnerGameProtocol.Sign(ConsoleOwnerGameMessageKind.Hello, hello, currentKey.Key),
          4096,
          deadline.Token).ConfigureAwait(false);
        // Hello, request and acknowledgment frames use 4096 here; only the status reply read uses
        // 65536.
        byte[] challengeBytes = await ConsoleOwnerGameProtocol.ReadFrameAsync(
          pipe, 4096, deadline.Token).ConfigureAwait(false);
        ConsoleOwnerGameChallenge challenge = ConsoleOwnerGameProtocol.Verify<ConsoleOwnerGameChallenge>(
          ConsoleOwnerGameMessageKind.Challenge, challengeBytes, currentKey.Key);
        // All three peers are rechecked after the challenge and again after the reply, before
        // anything is prepared or committed.
        connectedOwner.Recheck();
        currentOwner.Recheck();
        currentService.Recheck();
        CancellationToken preparationToken = deadline.Token;
        preparationToken.ThrowIfCancellationRequested();
        // PrepareRequest can turn a save-and-exit call into a plain status request, which is why
        // the checks below test request.Operation rather than operation.
        ConsoleOwnerGameRequest request = operation switch
        {
          ConsoleOwnerGameOperation.GetStatus => currentState.PrepareRequest(challenge, requestId, false, ClientNow()),
          ConsoleOwnerGameOperation.RequestSaveAndExit => currentState.PrepareRequest(challenge, requestId, true, ClientNow()),
          ConsoleOwnerGameOperation.FinalizeStop => currentState.PrepareFinalizationRequest(challenge, requestId, ClientNow()),
          _ => throw new InvalidDataException("Unknown concrete game client operation."),
        };
        using CancellationTokenSource finalizationDeadline = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
        if (request.Operation == ConsoleOwnerGameOperation.FinalizeStop)
        {
          // Arms the timer with the remaining finalization budget, computed from the challenge,
          // the original reservation and the current tick.
          finalizationDeadline.CancelAfter(ConsoleOwnerGameProtocol.FinalizationRemaining(
            challenge, request.Reservation!, ClientNow(), challenge.AdmittedMilliseconds));
        }

        CancellationToken exchangeToken = finalizationDeadline.Token;
        await ConsoleOwnerGameProtocol.WriteFrameAsync(
          pipe,
          ConsoleOwnerGameProtocol.Sign(ConsoleOwnerGameMessageKind.Request, request, currentKey.Key),
          4096,
          exchangeToken).ConfigureAwait(false);
        byte[] statusBytes = await ConsoleOwnerGameProtocol.ReadFrameAsync(
          pipe, 65536, exchangeToken).ConfigureAwait(false);
        ConsoleOwnerGameStatusReply reply = ConsoleOwnerGameProtocol.Verify<ConsoleOwnerGameStatusReply>(
          ConsoleOwnerGameMessageKind.Status, statusBytes, currentKey.Key);
        connectedOwner.Recheck();
        currentOwner.Recheck();
        currentService.Recheck();
        exchangeToken.ThrowIfCancellationRequested();
        // Observe validates the reply against the retained state and commits it; a rejected reply
        // throws before anything is stored.
        ConsoleOwnerGameStatus observed = currentState.Observe(reply, challenge);
        if (request.Operation == ConsoleOwnerGameOperation.FinalizeStop)
        {
          this.finalizationCompletion = reply;
          connectedOwner.Recheck();
          currentOwner.Recheck();
          currentService.Recheck();
          exchangeToken.ThrowIfCancellationRequested();
          // PrepareFinalServiceAck marks its attempt before validating, so the acknowledgment is
          // issued at most once per state.
          ConsoleOwnerGameFinalServiceAck acknowledgment = currentState.PrepareFinalServiceAck(
            reply, challenge, this.service!, ClientNow());
          // Re-arms the timer using the owner's milliseconds from the status just accepted rather
          // than the challenge's admitted time.
          finalizationDeadline.CancelAfter(ConsoleOwnerGameProtocol.FinalizationRemaining(
            challenge, request.Reservation!, ClientNow(), observed.OwnerMilliseconds));
          byte[] finalAck = ConsoleOwnerGameProtocol.Sign(
            ConsoleOwnerGameMessageKind.FinalServiceAck, acknowledgment, currentKey.Key);
          this.finalizationAckWriteInvoked = true;
          await ConsoleOwnerGameProtocol.WriteFrameAsync(
            pipe, finalAck, 4096, exchangeToken).ConfigureAwait(false);
        }

        return observed;
      }
    }
    finally
    {
      this.requests.Release();
    }
  }

  /// <summary>
  /// Throws UnauthorizedAccessException unless the binding, owner, Service identity, session
  /// receipt and payload held by this client all equal the expected values; it does not wait on the
  /// request semaphore.
  /// </summary>
  internal void RequireOperationalCorrelation(
    ConsoleOwnerBinding expectedBinding,
    ConsoleOwnerProcessIdentity expectedOwner,
    ConsoleOwnerProcessIdentity expectedService)
  {
    this.RequireAdmitted();
    ConsoleOwnerGameClientState currentState = this.state!;
    ConsoleOwnerPeerLease currentService = this.serviceLease!;
    ConsoleOwnerGameSessionStore.SessionKey currentKey = this.key!;
    ConsoleOwnerPayloadLease currentPayload = this.payload!;
    currentService.Recheck();
    if (this.binding != expectedBinding
      || currentState.Binding != expectedBinding
      || currentState.Owner != expectedOwner
      || this.ownerLease!.Identity != expectedOwner
      || this.service != expectedService
      || currentService.Identity != expectedService
      || currentKey.Receipt.Owner != expectedOwner
      || currentKey.Receipt.Binding != expectedBinding
      || currentPayload.GenerationSha256 != expectedBinding.NativeGenerationSha256
      || !string.Equals(currentPayload.Executable, expectedOwner.Image, StringComparison.OrdinalIgnoreCase))
    {
      throw new UnauthorizedAccessException("Actual operational client correlation differs.");
    }
  }

  /// <summary>
  /// Wait(0) does not block: if an exchange or retirement currently holds the slot this throws. It
  /// returns null when no finalization request was prepared; otherwise the request, the stored
  /// reply, which is null if none was verified, and whether the acknowledgment write began.
  /// </summary>
  internal ConsoleOwnerGameFinalizationObservation? ReadOriginalFinalizationObservation()
  {
    if (!this.requests.Wait(0))
      throw new InvalidOperationException("Actual finalization exchange is still active.");
    try
    {
      this.RequireAdmitted();
      this.serviceLease!.Recheck();
      ConsoleOwnerGameRequest? request = this.state!.ReadClaimedFinalizationRequestData();
      return request is null
        ? null
        : new ConsoleOwnerGameFinalizationObservation(
            request, this.finalizationCompletion, this.finalizationAckWriteInvoked);
    }
    finally
    {
      this.requests.Release();
    }
  }

  /// <summary>
  /// Accepts an archive receipt only if the acknowledgment write began, its identity fields equal
  /// the session key's receipt, its control peer is this Service, and its revision, phase, hold,
  /// stop and resources equal the verified final status; the original reservation must also be
  /// finalizable against that status.
  /// </summary>
  internal void RequireActualArchiveCompletion(ConsoleOwnerGameReceipt receipt)
  {
    this.RequireAdmitted();
    this.serviceLease!.Recheck();
    ConsoleOwnerGameContract.Validate(receipt);
    ConsoleOwnerGameStatus finalStatus = this.finalizationCompletion?.Status
      ?? throw new InvalidDataException("Actual verified client completion absent.");
    ConsoleOwnerGameSessionStore.SessionKey currentKey = this.key!;
    if (!this.finalizationAckWriteInvoked
      || receipt.Binding != this.binding
      || receipt.Owner != currentKey.Receipt.Owner
      || receipt.RunId != currentKey.Receipt.RunId
      || receipt.PlanId != currentKey.Receipt.PlanId
      || receipt.Child != currentKey.Receipt.Child
      || receipt.ProtectedLaunchPlan != currentKey.Receipt.ProtectedLaunchPlan
      || receipt.ProtectedSessionKey != currentKey.Receipt.ProtectedSessionKey
      || receipt.ControlPeer != this.service
      || receipt.Revision != finalStatus.ReceiptRevision
      || receipt.Phase != finalStatus.Phase
      || receipt.Hold != finalStatus.Hold
      || receipt.Stop != finalStatus.Stop
      || receipt.Resources != finalStatus.Resources)
    {
      throw new InvalidDataException("Authenticated archive receipt differs from actual client completion.");
    }

    ConsoleOwnerGameRequest request = this.state!.ReadClaimedFinalizationRequestData()
      ?? throw new InvalidDataException("Actual claimed finalization absent.");
    ConsoleOwnerGameProtocol.RequireFinalizableStatus(finalStatus, request.Reservation!);
  }

  /// <summary>
  /// Returns true if already retired; false if an earlier attempt ran, no owner lease exists, or
  /// the owner's exit is not proven. Past that point it disposes every lease before touching the
  /// registry, so a mismatch there throws with the client already unusable.
  /// </summary>
  internal async Task<bool> TryRetireAfterPositiveOwnerExitAsync(CancellationToken token)
  {
    await this.requests.WaitAsync(token).ConfigureAwait(false);
    try
    {
      if (this.retired)
        return true;
      if (this.retirementAttempted || this.ownerLease is null)
        return false;
      if (!this.ownerLease.ProveExited())
        return false;
      this.retirementAttempted = true;
      this.key?.Dispose();
      this.serviceLease?.Dispose();
      this.payload?.Dispose();
      this.ownerLease.Dispose();
      lock (RegistryGate)
      {
        if (!Retained.TryGetValue(this.registryKey, out ConsoleOwnerGameClient? registered)
          || !ReferenceEquals(registered, this))
        {
          throw new InvalidDataException("Exact retained game client changed during retirement.");
        }

        Retained.Remove(this.registryKey);
      }

      this.retired = true;
      this.admitted = false;
      return true;
    }
    finally
    {
      this.requests.Release();
    }
  }

  /// <summary>
  /// Throws unless Open completed, no retirement has begun, and every lease, key, state and
  /// identity is present.
  /// </summary>
  private void RequireAdmitted()
  {
    if (!this.admitted || this.retirementAttempted || this.retired || this.state is null
      || this.key is null || this.payload is null || this.ownerLease is null
      || this.serviceLease is null || this.service is null)
    {
      throw new InvalidOperationException("Game client retained admission unavailable.");
    }
  }
}

/// <summary>
/// Tracks the last owner state this client accepted. Observe alone replaces the stop, resources,
/// phase, hold, revision and owner clock; the three Prepare methods record this client's own
/// one-time attempts.
/// </summary>
internal sealed class ConsoleOwnerGameClientState
{
  private readonly ConsoleOwnerGameReceipt initial;
  private ConsoleOwnerGameStop? stop;
  private ConsoleOwnerGameResourceRetirement? resources;
  private ConsoleOwnerGamePhase phase;
  private ConsoleOwnerGameHold hold;
  private long revision;
  /// <summary>
  /// Starts at zero and becomes the owner milliseconds of each accepted status.
  /// </summary>
  private ulong ownerClock;
  /// <summary>
  /// The save-and-exit reservation this client created; once set it is never cleared.
  /// </summary>
  private ConsoleOwnerGameReservation? attempted;
  private ConsoleOwnerGameRequest? finalizationAttempt;
  /// <summary>
  /// Set by the first call to PrepareFinalServiceAck, whether or not that call succeeds.
  /// </summary>
  private bool finalAckWriteAttempted;

  internal ConsoleOwnerGameClientState(ConsoleOwnerGameReceipt receipt)
  {
    ConsoleOwnerGameContract.Validate(receipt);
    // Requires a Running or Held receipt that has a child.
    if (receipt.Phase is not (ConsoleOwnerGamePhase.Running or ConsoleOwnerGamePhase.Held)
      || receipt.Child is null)
    {
      throw new InvalidDataException("Completed game session is required for the concrete client.");
    }

    this.initial = receipt;
    this.stop = receipt.Stop;
    this.resources = receipt.Resources;
    this.phase = receipt.Phase;
    this.hold = receipt.Hold;
    this.revision = receipt.Revision;
  }

  internal ConsoleOwnerBinding Binding => this.initial.Binding;
  internal ConsoleOwnerProcessIdentity Owner => this.initial.Owner;
  internal Guid RunId => this.initial.RunId;
  internal Guid PlanId => this.initial.PlanId;
  /// <summary>
  /// Rebuilt on each access from the binding's session id and hash, the run id and the plan id.
  /// </summary>
  internal ConsoleOwnerGameTarget Target =>
    new(Binding.SessionId, ConsoleOwnerJson.BindingHash(Binding), RunId, PlanId);
  internal ConsoleOwnerGameRequest? ReadClaimedFinalizationRequestData()
    => this.finalizationAttempt;

  /// <summary>
  /// Validates the challenge, rejects a tick below the last owner clock, then builds either a
  /// save-and-exit or a plain status request from the challenge's fields.
  /// </summary>
  internal ConsoleOwnerGameRequest PrepareRequest(
    ConsoleOwnerGameChallenge challenge,
    Guid requestId,
    bool requestSaveExit,
    ulong now)
  {
    ConsoleOwnerGameProtocol.ValidateChallenge(
      challenge, this.Binding, this.Owner, this.RunId, this.PlanId, requestId, now);
    if (now < this.ownerClock)
      throw new InvalidDataException("Game client owner clock regressed.");
    // Save-and-exit is sent only when asked for, no stop is recorded, this client has not tried
    // before and the phase is Running; otherwise a status request is returned.
    if (requestSaveExit && this.stop is null && this.attempted is null
      && this.phase == ConsoleOwnerGamePhase.Running)
    {
      // Guards the addition below: for example, admitted 5000 gives a reservation deadline of
      // 65000, sixty seconds later.
      if (challenge.AdmittedMilliseconds > ulong.MaxValue - 60000UL)
        throw new InvalidDataException("Game client original stop budget overflow.");
      // Stored before the request is sent, so if this exchange fails a later save-and-exit call
      // only asks for status.
      this.attempted = new(
        Guid.NewGuid(),
        challenge.OwnerEpoch,
        challenge.AdmittedMilliseconds,
        challenge.AdmittedMilliseconds + 60000UL);
      return new(
        2,
        challenge.Target,
        requestId,
        challenge.Nonce,
        challenge.OwnerEpoch,
        challenge.AdmittedMilliseconds,
        challenge.DeadlineMilliseconds,
        ConsoleOwnerGameOperation.RequestSaveAndExit,
        this.attempted);
    }

    return new(
      2,
      challenge.Target,
      requestId,
      challenge.Nonce,
      challenge.OwnerEpoch,
      challenge.AdmittedMilliseconds,
      challenge.DeadlineMilliseconds,
      ConsoleOwnerGameOperation.GetStatus,
      null);
  }

  /// <summary>
  /// Finalization is attempted once per state and needs a recorded stop, whose identity forms the
  /// reservation. The current state, with the challenge's epoch and the current tick, must pass
  /// RequireFinalizableStatus and the budget check.
  /// </summary>
  internal ConsoleOwnerGameRequest PrepareFinalizationRequest(
    ConsoleOwnerGameChallenge challenge,
    Guid requestId,
    ulong now)
  {
    if (this.finalizationAttempt is not null)
      throw new InvalidOperationException("Finalization request cannot be retried.");
    ConsoleOwnerGameProtocol.ValidateChallenge(
      challenge, this.Binding, this.Owner, this.RunId, this.PlanId, requestId, now);
    if (this.stop is null)
      throw new InvalidDataException("Original finalization stop absent.");
    ConsoleOwnerGameReservation original = new(
      this.stop.RequestId, this.stop.OwnerEpoch, this.stop.AdmittedMilliseconds, this.stop.DeadlineMilliseconds);
    ConsoleOwnerGameProtocol.RequireFinalizableStatus(new(
      this.Binding.ProfileId,
      this.Target,
      this.revision,
      this.Owner,
      this.initial.Child!,
      this.phase,
      this.hold,
      this.stop,
      challenge.OwnerEpoch,
      now,
      this.resources), original);
    // Only the checks inside the budget calculation matter here; ExchangeAsync computes the budget
    // again to arm its timer.
    _ = ConsoleOwnerGameProtocol.FinalizationRemaining(
      challenge, original, now, Math.Max(this.ownerClock, this.stop.HighWaterMilliseconds));
    // Recorded before the request is sent, so a failed send still prevents a second finalization
    // attempt.
    return this.finalizationAttempt = new(
      2,
      challenge.Target,
      requestId,
      challenge.Nonce,
      challenge.OwnerEpoch,
      challenge.AdmittedMilliseconds,
      challenge.DeadlineMilliseconds,
      ConsoleOwnerGameOperation.FinalizeStop,
      original);
  }

  /// <summary>
  /// Builds the one-time acknowledgment for the reply just accepted: the reply must match the state
  /// Observe stored for revision, owner clock, stop, resources, phase and hold.
  /// </summary>
  internal ConsoleOwnerGameFinalServiceAck PrepareFinalServiceAck(
    ConsoleOwnerGameStatusReply reply,
    ConsoleOwnerGameChallenge challenge,
    ConsoleOwnerProcessIdentity actualService,
    ulong now)
  {
    ConsoleOwnerGameRequest? request = this.finalizationAttempt;
    if (request is null || this.finalAckWriteAttempted)
      throw new InvalidOperationException("Final Service acknowledgment cannot be issued or retried.");
    // Marked before any validation, so a failure below also blocks every retry.
    this.finalAckWriteAttempted = true;
    ConsoleOwnerGameProtocol.ValidateRequest(request, challenge, now);
    ConsoleOwnerGameStatus? completion = reply?.Status;
    if (completion is null || completion.ReceiptRevision != this.revision
      || completion.OwnerMilliseconds != this.ownerClock
      || completion.Stop != this.stop
      || completion.Resources != this.resources
      || completion.Phase != this.phase
      || completion.Hold != this.hold)
    {
      throw new InvalidDataException("Final Service acknowledgment requires the actual just-observed completion.");
    }

    // When the status has no resource retirement, an empty ticket id and a retirement time of 0
    // are sent.
    ConsoleOwnerGameFinalServiceAck acknowledgment = new(
      2,
      challenge.Target,
      challenge.RequestId,
      challenge.Nonce,
      challenge.OwnerEpoch,
      challenge.AdmittedMilliseconds,
      challenge.DeadlineMilliseconds,
      request.Reservation!,
      completion.ReceiptRevision,
      completion.Resources?.TicketId ?? Guid.Empty,
      completion.Resources?.RetiredAtMilliseconds ?? 0,
      actualService);
    // The finished acknowledgment is validated against the challenge, reply, session identity and
    // reservation before it is returned.
    ConsoleOwnerGameProtocol.ValidateFinalServiceAck(
      acknowledgment, challenge, reply, this.Binding, this.Owner, this.RunId, this.PlanId,
      request.Reservation!, actualService, now);
    return acknowledgment;
  }

  /// <summary>
  /// Accepts a status only if it keeps every retained fact: same child, a Held session stays Held
  /// with the same hold, a recorded stop keeps its identity with high water, stage and exit never
  /// going back, and recorded resources keep their identity. Any change must carry a higher
  /// revision; the whole status is then adopted.
  /// </summary>
  internal ConsoleOwnerGameStatus Observe(
    ConsoleOwnerGameStatusReply reply,
    ConsoleOwnerGameChallenge challenge)
  {
    ConsoleOwnerGameProtocol.ValidateStatus(
      reply, challenge, this.Binding, this.Owner, this.RunId, this.PlanId, this.revision, this.ownerClock);
    ConsoleOwnerGameStatus status = reply.Status;
    if (status.Child != this.initial.Child
      || (this.phase == ConsoleOwnerGamePhase.Held
        && (status.Phase != ConsoleOwnerGamePhase.Held || status.Hold != this.hold)))
    {
      throw new InvalidDataException("Game client retained child/hold changed.");
    }

    // While no stop is recorded this block is skipped, so a stop may first appear in any reply
    // that passes the later checks.
    if (this.stop is not null)
    {
      if (status.Stop is null
        || status.Stop.RequestId != this.stop.RequestId
        || status.Stop.OwnerEpoch != this.stop.OwnerEpoch
        || status.Stop.AdmittedMilliseconds != this.stop.AdmittedMilliseconds
        || status.Stop.DeadlineMilliseconds != this.stop.DeadlineMilliseconds
        || status.Stop.HighWaterMilliseconds < this.stop.HighWaterMilliseconds
        || status.Stop.Stage < this.stop.Stage
        || (this.stop.Exit is not null && status.Stop.Exit != this.stop.Exit))
      {
        throw new InvalidDataException("Game client original stop regressed or changed.");
      }
    }

    if (this.attempted is not null)
    {
      // A reply without a stop passes; one with a stop must carry exactly the reservation this
      // client created.
      ConsoleOwnerGameReservation? observed = status.Stop is null
        ? null
        : new ConsoleOwnerGameReservation(
            status.Stop.RequestId,
            status.Stop.OwnerEpoch,
            status.Stop.AdmittedMilliseconds,
            status.Stop.DeadlineMilliseconds);
      if (observed is not null && observed != this.attempted)
        throw new InvalidDataException("Game client did not receive its original stop reservation.");
    }

    if (this.resources is not null
      && (status.Resources is null
        || status.Resources.TicketId != this.resources.TicketId
        || status.Resources.StopRequestId != this.resources.StopRequestId
        || status.Resources.OwnerEpoch != this.resources.OwnerEpoch
        || status.Resources.ObservedMilliseconds != this.resources.ObservedMilliseconds
        || (this.resources.RetiredAtMilliseconds is not null
          && status.Resources.RetiredAtMilliseconds != this.resources.RetiredAtMilliseconds)))
    {
      throw new InvalidDataException("Game client resource retirement regressed or changed.");
    }

    // For example, with revision 4 retained, a phase change reported at revision 4 throws, while
    // the same change at revision 5 is adopted.
    if ((status.Stop != this.stop
        || status.Resources != this.resources
        || status.Phase != this.phase
        || status.Hold != this.hold)
      && status.ReceiptRevision <= this.revision)
    {
      throw new InvalidDataException("Game client state changed without a newer durable revision.");
    }

    // Everything is replaced only after all checks pass, so a rejected reply leaves the retained
    // state unchanged.
    this.stop = status.Stop;
    this.resources = status.Resources;
    this.phase = status.Phase;
    this.hold = status.Hold;
    this.revision = status.ReceiptRevision;
    this.ownerClock = status.OwnerMilliseconds;
    return status;
  }
}
