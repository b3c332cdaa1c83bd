/*
 * Keeps at most one long-lived client per console-owner binding, in a static registry capped at
 * 32, and uses it to talk to the game owner process over a per-user named pipe. Open checks the
 * binding, the signed session receipt, the payload generation and the identity of the running
 * Service, then pins the Service and owner processes with peer leases. Each exchange is a signed
 * hello, a challenge from the owner, a signed request and a verified status reply, plus a signed
 * final acknowledgment for finalization. ConsoleOwnerGameClientState holds the last accepted owner
 * state and refuses replies that move it backwards, so exchanges run one at a time through the
 * client's semaphore. Retirement, allowed only after the owner is proven exited, releases the held
 * resources and frees the registry slot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Peldedex.Core.Acquisition;
using Peldedex.Core.Paths;
using Peldedex.Core.Updates;

namespace Peldedex.Service;

/// <summary>
/// Instances come only from Open; every operation except retirement calls RequireAdmitted first, so
/// a client that never finished admission or has begun retiring rejects further use.
/// </summary>
internal sealed class ConsoleOwnerGameClient
    {
        /// <summary>
        /// Checked under RegistryGate in Open; while 32 entries exist, a further Open throws until
        /// some client retires or a failed Open removes its entry.
        /// </summary>
        internal const int MaximumRetainedClients = 32;
        /// <summary>
        /// Guards every read and write of Retained, which all instances share.
        /// </summary>
        private static readonly object RegistryGate = new();
        /// <summary>
        /// Keyed by binding hash, so at most one retained client exists per binding; entries leave
        /// only through TryRetireAfterPositiveOwnerExitAsync or a failed Open.
        /// </summary>
        private static readonly Dictionary<string, ConsoleOwnerGameClient> Retained = new();
        private readonly ConsoleOwnerBinding binding;
        /// <summary>
        /// Single permit serializing exchanges, retirement and ReadOriginalFinalizationObservation,
        /// so state and the finalization fields are not changed by two callers at once.
        /// </summary>
        private readonly SemaphoreSlim requests = new(1, 1);
        /// <summary>
        /// Binding hash computed once in the constructor; the same string adds and removes this
        /// client's registry entry.
        /// </summary>
        private readonly string registryKey;
        private ConsoleOwnerPayloadLease payload;
        private ConsoleOwnerGameSessionStore.SessionKey key;
        private ConsoleOwnerPeerLease ownerLease, serviceLease;
        /// <summary>
        /// Identity of the current Service process read during Open; it is sent in each hello and
        /// final acknowledgment and compared against archive receipts.
        /// </summary>
        private ConsoleOwnerProcessIdentity service;
        private ConsoleOwnerGameClientState state;
        /// <summary>
        /// admitted becomes true only at the end of a successful Open; retirementAttempted is set
        /// before resources are released, so a retirement that throws part way is not repeated and
        /// the client stays unusable.
        /// </summary>
        private bool admitted, retirementAttempted, retired;
        /// <summary>
        /// Verified reply to the finalization request, kept so RequireActualArchiveCompletion can
        /// compare an archive receipt against it.
        /// </summary>
        private ConsoleOwnerGameStatusReply finalizationCompletion;
        /// <summary>
        /// Set just before the final acknowledgment is written, so it stays true even when that
        /// write fails or is cancelled.
        /// </summary>
        private bool finalizationAckWriteInvoked;
        /// <summary>
        /// Milliseconds since system start, used as the client's current time for challenge
        /// validation and finalization budgets.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetTickCount64")][DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern ulong ClientNow();
        private ConsoleOwnerGameClient(ConsoleOwnerBinding binding)
        {
            this.binding = binding; registryKey = ConsoleOwnerJson.BindingHash(binding);
        }

        /// <summary>
        /// Validates the binding, reserves its registry slot, then opens the payload and session
        /// key and pins both process identities. The slot is taken before the slow opens, so a
        /// concurrent Open for the same binding fails fast; if a later step throws, whatever was
        /// opened is released and the entry is removed.
        /// </summary>
        internal static ConsoleOwnerGameClient Open(PeldedexPaths paths, ConsoleOwnerBinding binding,
            PeldedexUpdateEndpoint endpoint, CancellationToken admissionToken)
        {
            ConsoleOwnerJson.Validate(binding); ConsoleOwnerCommand.RequireOrdinaryUser(binding);
            // Rejects a binding whose root is not this installation's root before any registry
            // slot is taken.
            if (binding.Root != paths.RootDirectory) throw new InvalidDataException("Game client root differs from its binding.");
            admissionToken.ThrowIfCancellationRequested();
            var client = new ConsoleOwnerGameClient(binding);
            lock (RegistryGate)
            {
                // The duplicate check and the insert share one lock, so two Opens for the same
                // binding cannot both succeed; capacity counts clients still opening as well as
                // admitted ones.
                if (Retained.Count >= MaximumRetainedClients || Retained.ContainsKey(client.registryKey))
                    throw new InvalidOperationException("Game client session is already retained or capacity refused.");
                Retained.Add(client.registryKey, client);
            }
            try
            {
            client.payload = ConsoleOwnerPayloadStore.OpenRetained(paths, binding.NativeGenerationSha256, endpoint, admissionToken);
            admissionToken.ThrowIfCancellationRequested();
            client.key = new ConsoleOwnerGameSessionStore(paths).OpenSessionKey(binding);
            var receipt = client.key.Receipt; ConsoleOwnerGameContract.Validate(receipt);
            // Ties the signed receipt to this exact binding, the owner's image to the payload
            // executable (case-insensitive) and the payload to the binding's native generation
            // hash.
            if (receipt.Binding != binding || !string.Equals(receipt.Owner.Image, client.payload.Executable, StringComparison.OrdinalIgnoreCase) || client.payload.GenerationSha256 != binding.NativeGenerationSha256)
                throw new InvalidDataException("Game client signed generation/session differs.");
            var reader = new WindowsKernelProcessIdentityReader(); ConsoleOwnerProcessIdentity operationalService;
            // Reads this process's own kernel identity; the handle is closed as soon as the
            // snapshot is taken.
            using (var serviceHandle = reader.Open(checked((uint)Environment.ProcessId)))
            {
                var serviceSnapshot = serviceHandle.ReadIdentity();
                client.service = new(serviceSnapshot.ProcessId, serviceSnapshot.StartedAtFileTimeUtc, serviceSnapshot.SessionId, serviceSnapshot.ExecutablePath);
                // The Service must still be running, sit in the binding's Windows session and run
                // from App\Service\Peldedex.Service.exe under the root; any other host is refused.
                if (!serviceSnapshot.IsRunning || serviceSnapshot.SessionId != binding.WindowsSession ||
                    !string.Equals(serviceSnapshot.ExecutablePath, Path.Combine(paths.RootDirectory, "App", "Service", "Peldedex.Service.exe"), StringComparison.OrdinalIgnoreCase))
                    throw new UnauthorizedAccessException("Only the exact current Service may query a retained game owner.");
            }
            operationalService = client.service ?? throw new InvalidDataException("Actual Service identity unavailable.");
            // Each lease pins a pid to the exact identity read or signed here, so later Recheck
            // calls can detect a pid that now names another process.
            client.serviceLease = ConsoleOwnerPeerLease.RequireExact(operationalService.Pid, operationalService, reader);
            client.ownerLease = ConsoleOwnerPeerLease.RequireExact(receipt.Owner.Pid, receipt.Owner, reader);
            admissionToken.ThrowIfCancellationRequested();
            // admitted is set last, after every resource exists, so RequireAdmitted never accepts
            // a partly built client.
            client.state = new(receipt); client.admitted = true; return client;
            }
            catch
            {
                // Null-conditional disposal releases only what was opened before the failure, then
                // the reserved slot is freed so the binding can be opened again; the original
                // exception is rethrown.
                client.key?.Dispose(); client.serviceLease?.Dispose(); client.ownerLease?.Dispose(); client.payload?.Dispose();
                lock (RegistryGate) Retained.Remove(client.registryKey);
                throw;
            }
        }

        /// <summary>
        /// The three operations share ExchangeAsync and differ only in which request the state
        /// builds after the challenge.
        /// </summary>
        internal Task<ConsoleOwnerGameStatus> GetStatusAsync(CancellationToken token) => ExchangeAsync(ConsoleOwnerGameOperation.GetStatus, token);
        internal Task<ConsoleOwnerGameStatus> RequestSaveAndExitAsync(CancellationToken token) => ExchangeAsync(ConsoleOwnerGameOperation.RequestSaveAndExit, token);
        internal Task<ConsoleOwnerGameStatus> FinalizeStopAsync(CancellationToken token) => ExchangeAsync(ConsoleOwnerGameOperation.FinalizeStop, token);

        /// <summary>
        /// Runs one full protocol round on a fresh pipe connection. Fields are copied to locals
        /// after admission is checked, and all three leases are rechecked after each read from the
        /// owner, so a process that exits or is replaced mid-exchange fails the call instead of
        /// having its reply accepted.
        /// </summary>
        private async Task<ConsoleOwnerGameStatus> ExchangeAsync(ConsoleOwnerGameOperation operation, CancellationToken token)
        {
            // Waits with the caller's token before the 30-second deadline starts, so time queued
            // behind another exchange does not consume that budget.
            await requests.WaitAsync(token).ConfigureAwait(false);
            try
            {
                RequireAdmitted();
                var currentState = state; var currentKey = key; var currentOwner = ownerLease; var currentService = serviceLease;
                currentService.Recheck(); currentOwner.Recheck();
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                deadline.CancelAfter(TimeSpan.FromSeconds(30));
                using var pipe = new NamedPipeClientStream(".", ConsoleOwnerGameCommand.PipeName(binding), PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.ConnectAsync(deadline.Token).ConfigureAwait(false);
                // Requires the pipe's server process to be the owner named in the receipt; this
                // lease lives only for this exchange.
                using var connectedOwner = ConsoleOwnerPeerLease.RequireServer(pipe, currentState.Owner);
                var requestId = Guid.NewGuid();
                // Protocol version 2; the fresh requestId is passed to ValidateChallenge along
                // with the challenge that answers this hello.
                var hello = new ConsoleOwnerGameHello(2, currentState.Target, requestId, service!);
                // Hello, challenge, request and acknowledgment frames are capped at 4096 bytes;
                // the status reply may be up to 65536.
                await ConsoleOwnerGameProtocol.WriteFrameAsync(pipe, ConsoleOwnerGameProtocol.Sign(ConsoleOwnerGameMessageKind.Hello, hello, currentKey.Key), 4096, deadline.Token).ConfigureAwait(false);
                var challengeBytes = await ConsoleOwnerGameProtocol.ReadFrameAsync(pipe, 4096, deadline.Token).ConfigureAwait(false);
                var challenge = ConsoleOwnerGameProtocol.Verify<ConsoleOwnerGameChallenge>(ConsoleOwnerGameMessageKind.Challenge, challengeBytes, currentKey.Key);
                connectedOwner.Recheck(); currentOwner.Recheck(); currentService.Recheck();
                deadline.Token.ThrowIfCancellationRequested();
                // RequestSaveAndExit can still yield a GetStatus request when the state already
                // holds a stop or reservation or is not Running, which is why the checks below
                // test request.Operation rather than operation.
                var request = operation == ConsoleOwnerGameOperation.GetStatus
                    ? currentState.PrepareRequest(challenge, requestId, false, ClientNow())
                    : operation == ConsoleOwnerGameOperation.RequestSaveAndExit ? currentState.PrepareRequest(challenge, requestId, true, ClientNow()) :
                        operation == ConsoleOwnerGameOperation.FinalizeStop ? currentState.PrepareFinalizationRequest(challenge, requestId, ClientNow()) :
                        throw new InvalidDataException("Unknown concrete game client operation.");
                using var finalizationDeadline = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
                // Finalization narrows the limit to the time left in the stop reservation; the
                // 30-second parent deadline still applies as well.
                if (request.Operation == ConsoleOwnerGameOperation.FinalizeStop)
                    finalizationDeadline.CancelAfter(ConsoleOwnerGameProtocol.FinalizationRemaining(challenge, request.Reservation, ClientNow(), challenge.AdmittedMilliseconds));
                var exchangeToken = finalizationDeadline.Token;
                await ConsoleOwnerGameProtocol.WriteFrameAsync(pipe, ConsoleOwnerGameProtocol.Sign(ConsoleOwnerGameMessageKind.Request, request, currentKey.Key), 4096, exchangeToken).ConfigureAwait(false);
                var replyBytes = await ConsoleOwnerGameProtocol.ReadFrameAsync(pipe, 65536, exchangeToken).ConfigureAwait(false);
                var reply = ConsoleOwnerGameProtocol.Verify<ConsoleOwnerGameStatusReply>(ConsoleOwnerGameMessageKind.Status, replyBytes, currentKey.Key);
                connectedOwner.Recheck(); currentOwner.Recheck(); currentService.Recheck();
                exchangeToken.ThrowIfCancellationRequested();
                // Observe validates the reply against the last accepted state and then adopts it,
                // so the next exchange is measured against this reply.
                var observedStatus = currentState.Observe(reply, challenge);
                if (request.Operation == ConsoleOwnerGameOperation.FinalizeStop)
                {
                    // Stored as soon as Observe accepts it, before the acknowledgment is built, so
                    // the completion is kept even if the acknowledgment fails.
                    finalizationCompletion = reply;
                    connectedOwner.Recheck(); currentOwner.Recheck(); currentService.Recheck();
                    exchangeToken.ThrowIfCancellationRequested();
                    var finalAck = currentState.PrepareFinalServiceAck(reply, challenge, service!, ClientNow());
                    // Resets the timer using the owner clock from the reply, giving the
                    // acknowledgment write whatever reservation time remains at that point.
                    finalizationDeadline.CancelAfter(ConsoleOwnerGameProtocol.FinalizationRemaining(challenge, request.Reservation, ClientNow(), observedStatus.OwnerMilliseconds));
                    var ackBytes = ConsoleOwnerGameProtocol.Sign(ConsoleOwnerGameMessageKind.FinalServiceAck, finalAck, currentKey.Key);
                    finalizationAckWriteInvoked = true;
                    await ConsoleOwnerGameProtocol.WriteFrameAsync(pipe, ackBytes, 4096, exchangeToken).ConfigureAwait(false);
                }
                return observedStatus;
            }
            finally { requests.Release(); }
        }

        /// <summary>
        /// Throws unless the caller's binding, owner and Service identities match every copy held
        /// here: the state, the leases, the session-key receipt and the payload. Only the Service
        /// lease is rechecked, and the request semaphore is not taken.
        /// </summary>
        internal void RequireOperationalCorrelation(ConsoleOwnerBinding expectedBinding,
            ConsoleOwnerProcessIdentity expectedOwner, ConsoleOwnerProcessIdentity expectedService)
        {
            RequireAdmitted();
            var currentState = state; var currentLease = serviceLease; var currentKey = key; var currentPayload = payload;
            currentLease.Recheck();
            if (binding != expectedBinding || currentState.Binding != expectedBinding || currentState.Owner != expectedOwner ||
                ownerLease!.Identity != expectedOwner || service != expectedService || currentLease.Identity != expectedService ||
                currentKey.Receipt.Owner != expectedOwner || currentKey.Receipt.Binding != expectedBinding ||
                currentPayload.GenerationSha256 != expectedBinding.NativeGenerationSha256 || !string.Equals(currentPayload.Executable, expectedOwner.Image, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Actual operational client correlation differs.");
        }

        internal ConsoleOwnerGameFinalizationObservation ReadOriginalFinalizationObservation()
        {
            // Wait(0) takes the permit without blocking, so this fails at once when an exchange or
            // retirement holds it.
            if (!requests.Wait(0)) throw new InvalidOperationException("Actual finalization exchange is still active.");
            try
            {
                RequireAdmitted(); serviceLease.Recheck();
                var request = state.ReadClaimedFinalizationRequestData();
                // Null when no finalization request was ever stored; otherwise the request, the
                // completion reply (null if none was accepted) and whether the acknowledgment
                // write was started.
                return request is null ? null : new(request, finalizationCompletion, finalizationAckWriteInvoked);
            }
            finally { requests.Release(); }
        }

        internal void RequireActualArchiveCompletion(ConsoleOwnerGameReceipt receipt)
        {
            RequireAdmitted(); serviceLease.Recheck(); ConsoleOwnerGameContract.Validate(receipt);
            // An archive receipt must match the session-key receipt in every fixed field, name
            // this Service as control peer, and carry the revision, phase, hold, stop and
            // resources of the verified finalization reply, whose acknowledgment write must have
            // begun.
            if (finalizationCompletion?.Status is not ConsoleOwnerGameStatus completed) throw new InvalidDataException("Actual verified client completion absent.");
            var initial = key.Receipt;
            if (!finalizationAckWriteInvoked || receipt.Binding != binding || receipt.Owner != initial.Owner || receipt.RunId != initial.RunId || receipt.PlanId != initial.PlanId ||
                receipt.Child != initial.Child || receipt.ProtectedLaunchPlan != initial.ProtectedLaunchPlan || receipt.ProtectedSessionKey != initial.ProtectedSessionKey || receipt.ControlPeer != service ||
                receipt.Revision != completed.ReceiptRevision || receipt.Phase != completed.Phase || receipt.Hold != completed.Hold || receipt.Stop != completed.Stop || receipt.Resources != completed.Resources)
                throw new InvalidDataException("Authenticated archive receipt differs from actual client completion.");
            // The claimed reservation is checked once more against the completed status.
            var attempted = state.ReadClaimedFinalizationRequestData() ?? throw new InvalidDataException("Actual claimed finalization absent.");
            ConsoleOwnerGameProtocol.RequireFinalizableStatus(completed, attempted.Reservation);
        }

        /// <summary>
        /// True when this client is retired now or already was; false while the owner cannot be
        /// proven exited, or after an earlier attempt threw, since such a client is never retried.
        /// </summary>
        internal async Task<bool> TryRetireAfterPositiveOwnerExitAsync(CancellationToken token)
        {
            await requests.WaitAsync(token).ConfigureAwait(false);
            try
            {
                if (retired) return true;
                if (retirementAttempted || ownerLease is null) return false;
                if (!ownerLease.ProveExited()) return false;
                retirementAttempted = true;
                // Resources are released before the registry check; if that check throws, they
                // stay released and retirementAttempted keeps the client unusable.
                key?.Dispose(); serviceLease?.Dispose(); payload?.Dispose(); ownerLease.Dispose();
                lock (RegistryGate)
                {
                    // Removes the entry only when it still points at this exact instance.
                    if (!Retained.TryGetValue(registryKey, out var registered) || !ReferenceEquals(registered, this))
                        throw new InvalidDataException("Exact retained game client changed during retirement.");
                    Retained.Remove(registryKey);
                }
                retired = true; admitted = false; return true;
            }
            finally { requests.Release(); }
        }
        /// <summary>
        /// Covers every field Open fills, so a partly opened or retiring client is refused.
        /// </summary>
        private void RequireAdmitted()
        {
            if (!admitted || retirementAttempted || retired || state is null || key is null || payload is null || ownerLease is null || serviceLease is null || service is null)
                throw new InvalidOperationException("Game client retained admission unavailable.");
        }
    }

/// <summary>
/// Client-side record of the owner's last accepted state, seeded from the signed receipt. Each
/// reply must keep fixed fields fixed, move counters only forward, and carry a higher receipt
/// revision for any change.
/// </summary>
internal sealed class ConsoleOwnerGameClientState
    {
        private readonly ConsoleOwnerGameReceipt initial;
        private ConsoleOwnerGameStop stop;
        private ConsoleOwnerGameResourceRetirement resources;
        private ConsoleOwnerGamePhase phase;
        private ConsoleOwnerGameHold hold;
        private long revision;
        /// <summary>
        /// Owner clock from the last accepted reply; zero until the first one.
        /// </summary>
        private ulong ownerClock;
        /// <summary>
        /// Stop reservation this client created for RequestSaveAndExit; set at most once and never
        /// cleared.
        /// </summary>
        private ConsoleOwnerGameReservation attempted;
        /// <summary>
        /// Finalization request stored by PrepareFinalizationRequest; once set, a second
        /// finalization is refused.
        /// </summary>
        private ConsoleOwnerGameRequest finalizationAttempt;
        private bool finalAckWriteAttempted;
        internal ConsoleOwnerGameClientState(ConsoleOwnerGameReceipt receipt)
        {
            ConsoleOwnerGameContract.Validate(receipt);
            // Only a Running or Held session with a child process is accepted.
            if ((receipt.Phase is not (ConsoleOwnerGamePhase.Running or ConsoleOwnerGamePhase.Held)) || receipt.Child is null)
                throw new InvalidDataException("Completed game session is required for the concrete client.");
            initial = receipt; stop = receipt.Stop; resources = receipt.Resources; phase = receipt.Phase; hold = receipt.Hold; revision = receipt.Revision;
        }
        internal ConsoleOwnerBinding Binding => initial.Binding; internal ConsoleOwnerProcessIdentity Owner => initial.Owner; internal Guid RunId => initial.RunId; internal Guid PlanId => initial.PlanId;
        /// <summary>
        /// Rebuilt on each read from the binding and the receipt's run and plan ids.
        /// </summary>
        internal ConsoleOwnerGameTarget Target => new(Binding.SessionId, ConsoleOwnerJson.BindingHash(Binding), RunId, PlanId);

        internal ConsoleOwnerGameRequest ReadClaimedFinalizationRequestData() => finalizationAttempt;

        internal ConsoleOwnerGameRequest PrepareRequest(ConsoleOwnerGameChallenge challenge, Guid requestId, bool requestSaveExit, ulong now)
        {
            ConsoleOwnerGameProtocol.ValidateChallenge(challenge, Binding, Owner, RunId, PlanId, requestId, now);
            // Refuses the request when the local tick count is below the last owner clock accepted
            // by Observe.
            if (now < ownerClock) throw new InvalidDataException("Game client owner clock regressed.");
            // A stop is reserved only while none is known, none was reserved before, and the
            // session is Running; otherwise the request falls back to a plain status query.
            if (requestSaveExit && stop is null && attempted is null && phase == ConsoleOwnerGamePhase.Running)
            {
                if (challenge.AdmittedMilliseconds > ulong.MaxValue - 60000)
                    throw new InvalidDataException("Game client original stop budget overflow.");
                // The window is 60 seconds from the owner's admitted time; admitted 5,000 ms gives
                // a deadline of 65,000 ms. The guard above keeps that addition from wrapping.
                attempted = new(Guid.NewGuid(), challenge.OwnerEpoch, challenge.AdmittedMilliseconds, challenge.AdmittedMilliseconds + 60000);
                return new(2, challenge.Target, requestId, challenge.Nonce, challenge.OwnerEpoch, challenge.AdmittedMilliseconds, challenge.DeadlineMilliseconds, ConsoleOwnerGameOperation.RequestSaveAndExit, attempted);
            }
            return new(2, challenge.Target, requestId, challenge.Nonce, challenge.OwnerEpoch, challenge.AdmittedMilliseconds, challenge.DeadlineMilliseconds, ConsoleOwnerGameOperation.GetStatus, null);
        }

        internal ConsoleOwnerGameRequest PrepareFinalizationRequest(ConsoleOwnerGameChallenge challenge, Guid requestId, ulong now)
        {
            // Once a request has been stored, any later call throws, even if the exchange that
            // sent it failed.
            if (finalizationAttempt is not null) throw new InvalidOperationException("Finalization request cannot be retried.");
            ConsoleOwnerGameProtocol.ValidateChallenge(challenge, Binding, Owner, RunId, PlanId, requestId, now);
            if (stop is null) throw new InvalidDataException("Original finalization stop absent.");
            // Built from the stop the owner reported rather than from attempted, so a stop this
            // client did not reserve can still be finalized.
            var reservation = new ConsoleOwnerGameReservation(stop.RequestId, stop.OwnerEpoch, stop.AdmittedMilliseconds, stop.DeadlineMilliseconds);
            // Checks a status assembled from local state, the challenge's epoch and the local
            // time.
            ConsoleOwnerGameProtocol.RequireFinalizableStatus(new(Binding.ProfileId, Target, revision, Owner, initial.Child, phase, hold, stop, challenge.OwnerEpoch, now, resources), reservation);
            // Owner time here is the later of the last owner clock and the stop's high-water mark.
            ConsoleOwnerGameProtocol.FinalizationRemaining(challenge, reservation, now, Math.Max(ownerClock, stop.HighWaterMilliseconds));
            return finalizationAttempt = new(2, challenge.Target, requestId, challenge.Nonce, challenge.OwnerEpoch, challenge.AdmittedMilliseconds, challenge.DeadlineMilliseconds, ConsoleOwnerGameOperation.FinalizeStop, reservation);
        }

        internal ConsoleOwnerGameFinalServiceAck PrepareFinalServiceAck(ConsoleOwnerGameStatusReply reply,
            ConsoleOwnerGameChallenge challenge, ConsoleOwnerProcessIdentity actualService, ulong now)
        {
            var request = finalizationAttempt;
            if (request is null || finalAckWriteAttempted) throw new InvalidOperationException("Final Service acknowledgment cannot be issued or retried.");
            // Set before validation, so even a failed attempt cannot be retried.
            finalAckWriteAttempted = true;
            ConsoleOwnerGameProtocol.ValidateRequest(request, challenge, now);
            var completed = reply?.Status;
            // Observe has just adopted this reply, so every field must equal the stored state; any
            // other reply is refused.
            if (completed is null || completed.ReceiptRevision != revision || completed.OwnerMilliseconds != ownerClock ||
                completed.Stop != stop || completed.Resources != resources || completed.Phase != phase || completed.Hold != hold)
                throw new InvalidDataException("Final Service acknowledgment requires the actual just-observed completion.");
            var unsigned = new ConsoleOwnerGameFinalServiceAck(2, challenge.Target, challenge.RequestId,
                challenge.Nonce, challenge.OwnerEpoch, challenge.AdmittedMilliseconds, challenge.DeadlineMilliseconds, request.Reservation,
                completed.ReceiptRevision, completed.Resources?.TicketId ?? Guid.Empty, completed.Resources?.RetiredAtMilliseconds ?? 0,
                actualService);
            ConsoleOwnerGameProtocol.ValidateFinalServiceAck(unsigned, challenge, reply, Binding, Owner, RunId, PlanId, request.Reservation, actualService, now);
            return unsigned;
        }

        /// <summary>
        /// Validates against the last revision and owner clock, applies each monotonic rule, and
        /// only then replaces all tracked fields together.
        /// </summary>
        internal ConsoleOwnerGameStatus Observe(ConsoleOwnerGameStatusReply reply, ConsoleOwnerGameChallenge challenge)
        {
            ConsoleOwnerGameProtocol.ValidateStatus(reply, challenge, Binding, Owner, RunId, PlanId, revision, ownerClock);
            var observed = reply.Status;
            // The child never changes, and once Held the session must stay Held with the same
            // hold.
            if (observed.Child != initial.Child || (phase == ConsoleOwnerGamePhase.Held && (observed.Phase != ConsoleOwnerGamePhase.Held || observed.Hold != hold)))
                throw new InvalidDataException("Game client retained child/hold changed.");
            if (stop is not null)
            {
                var after = observed.Stop;
                // Stop identity and deadlines are fixed; high-water and stage may only grow, and
                // an exit once reported cannot change.
                if (after is null || after.RequestId != stop.RequestId || after.OwnerEpoch != stop.OwnerEpoch ||
                    after.AdmittedMilliseconds != stop.AdmittedMilliseconds || after.DeadlineMilliseconds != stop.DeadlineMilliseconds ||
                    after.HighWaterMilliseconds < stop.HighWaterMilliseconds || after.Stage < stop.Stage || (stop.Exit is not null && after.Exit != stop.Exit))
                    throw new InvalidDataException("Game client original stop regressed or changed.");
            }
            // When this client reserved a stop, any reported stop must carry exactly that
            // reservation.
            if (attempted is not null && observed.Stop is { } progress &&
                attempted != new ConsoleOwnerGameReservation(progress.RequestId, progress.OwnerEpoch, progress.AdmittedMilliseconds, progress.DeadlineMilliseconds))
                throw new InvalidDataException("Game client did not receive its original stop reservation.");
            if (resources is not null)
            {
                var observedResource = observed.Resources;
                // Ticket, stop, epoch and observed time are fixed once known; the retirement time
                // may appear later but cannot change afterwards.
                if (observedResource is null || observedResource.TicketId != resources.TicketId || observedResource.StopRequestId != resources.StopRequestId || observedResource.OwnerEpoch != resources.OwnerEpoch ||
                    observedResource.ObservedMilliseconds != resources.ObservedMilliseconds || (resources.RetiredAtMilliseconds is not null && observedResource.RetiredAtMilliseconds != resources.RetiredAtMilliseconds))
                    throw new InvalidDataException("Game client resource retirement regressed or changed.");
            }
            // Any change in tracked state needs a strictly newer revision; this check alone lets
            // an unchanged reply keep the same revision.
            if (observed.Stop != stop || observed.Resources != resources || observed.Phase != phase || observed.Hold != hold)
            {
                if (observed.ReceiptRevision <= revision) throw new InvalidDataException("Game client state changed without a newer durable revision.");
            }
            // ownerClock is taken from the reply even when nothing else changed.
            stop = observed.Stop; resources = observed.Resources; phase = observed.Phase; hold = observed.Hold; revision = observed.ReceiptRevision; ownerClock = observed.OwnerMilliseconds;
            return observed;
        }
    }
