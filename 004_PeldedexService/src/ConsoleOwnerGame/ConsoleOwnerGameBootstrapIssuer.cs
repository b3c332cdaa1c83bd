using Peldedex.Core.Paths;
using Peldedex.Service.ConsoleOwner;

namespace Peldedex.Service.ConsoleOwnerGame;

/// <summary>
/// Issues one console-owner game session: reserves and publishes its bootstrap, starts and
/// authenticates the owner, keeps its operational client, and retires it through save/exit,
/// finalization, owner exit and session archival, each step at most once and in this order.
/// </summary>
internal sealed partial class ConsoleOwnerGameBootstrapIssuer
{
    /// <summary>The issuer phases a retained start fault reports (1 to 12; 0 is none).</summary>
    private enum IssuerPhase
    {
        None, Reserve, Publish, OwnerStart, Hello, Challenge, Admission, OperationalOpen, Status,
        SaveExit, Finalize, OwnerExit, Archive,
    }

    private readonly object stateGate = new();
    private readonly PeldedexPaths paths;
    private readonly ConsoleOwnerGameSessionStore sessions;
    private IssuerPhase phase;
    private int suppliedTokenCancelled = -1, ownedDeadlineCancelled = -1;
    private bool faulted;
    private OriginalOwnerExitGrant? ownerExit;
    private RestartGrant? archive;
    private bool archiveBegun;

    private ConsoleOwnerGameBootstrapIssuer(PeldedexPaths paths, ConsoleOwnerBinding selection)
    {
        this.paths = paths ?? throw new ArgumentNullException(nameof(paths));
        ConsoleOwnerJson.Validate(selection);
        Selection = selection;
        sessions = new ConsoleOwnerGameSessionStore(paths);
    }

    /// <summary>The binding this issuer reserved; the lifecycle owns its session through it.</summary>
    internal ConsoleOwnerBinding Selection { get; }

    internal RetainedStartupFailure ReadRetainedStartupFailure()
    {
        lock (stateGate) return new RetainedStartupFailure((int)phase, suppliedTokenCancelled, ownedDeadlineCancelled);
    }

    /// <summary>Enters a phase; a faulted issuer enters none again.</summary>
    private void Enter(IssuerPhase next)
    {
        lock (stateGate)
        {
            if (faulted) throw new InvalidOperationException("Console-owner game issuer refused after a fault.");
            phase = next;
        }
    }

    /// <summary>Records the cancellation coordinates of a fault and refuses the issuer for good.</summary>
    private void Fault(CancellationToken supplied, CancellationToken? owned)
    {
        lock (stateGate)
        {
            faulted = true;
            suppliedTokenCancelled = supplied.IsCancellationRequested ? 1 : 0;
            ownedDeadlineCancelled = owned is { } deadline ? (deadline.IsCancellationRequested ? 1 : 0) : -1;
        }
    }

    /// <summary>
    /// Archives the original session once, only after its owner exit was observed. The grant
    /// keeps the token given here as the budget of the stopped seal.
    /// </summary>
    internal async Task<RestartGrant> ArchiveOriginalSessionOnceAsync(CancellationToken token)
    {
        SessionArchiveAttempt attempt;
        lock (stateGate)
        {
            if (archiveBegun || ownerExit is null || faulted)
                throw new InvalidOperationException("Session archive needs the observed owner exit and runs once.");
            archiveBegun = true;
        }
        Enter(IssuerPhase.Archive);
        attempt = new SessionArchiveAttempt(sessions, Selection);
        try
        {
            await Task.Run(() => sessions.ArchiveOriginalSession(attempt, token), token).ConfigureAwait(false);
            var grant = new RestartGrant(this, attempt, token);
            lock (stateGate) archive = grant;
            return grant;
        }
        catch { attempt.Refuse(); Fault(token, null); throw; }
    }

    /// <summary>Proof that the original owner acknowledged finalization and then exited.</summary>
    internal sealed class OriginalOwnerExitGrant
    {
        internal OriginalOwnerExitGrant(ConsoleOwnerBinding binding, ConsoleOwnerGameFinalizationObservation observation, int exitCode)
        {
            Binding = binding ?? throw new ArgumentNullException(nameof(binding));
            Observation = observation ?? throw new ArgumentNullException(nameof(observation));
            ExitCode = exitCode;
        }

        internal ConsoleOwnerBinding Binding { get; }
        internal ConsoleOwnerGameFinalizationObservation Observation { get; }
        internal int ExitCode { get; }
    }

    /// <summary>
    /// The archived original session of one issuer. A next owner may be reserved from it only
    /// while its archive still verifies and its stopped seal was published within the budget of
    /// the archive.
    /// </summary>
    internal sealed class RestartGrant
    {
        private readonly object gate = new();
        private readonly ConsoleOwnerGameBootstrapIssuer issuer;
        private readonly SessionArchiveAttempt attempt;
        private readonly CancellationToken budget;
        private bool published, refused;

        internal RestartGrant(ConsoleOwnerGameBootstrapIssuer issuer, SessionArchiveAttempt attempt, CancellationToken budget)
        {
            this.issuer = issuer;
            this.attempt = attempt;
            this.budget = budget;
        }

        /// <summary>The same issuer, a verified archive and a published stopped seal.</summary>
        internal void RequireRetainedForStopped(ConsoleOwnerGameBootstrapIssuer exact)
        {
            lock (gate)
            {
                RequireIssuer(exact);
                if (!published) throw new InvalidOperationException("Stopped seal not published.");
                Verify();
            }
        }

        /// <summary>The producer may go on only with this grant's own budget, unspent.</summary>
        internal void RequireStoppedSealProducerBudget(CancellationToken token)
        {
            lock (gate)
            {
                if (refused || token != budget || budget.IsCancellationRequested)
                {
                    refused = true;
                    throw new OperationCanceledException("Stopped seal budget spent or absent.", budget);
                }
            }
        }

        internal void PublishStoppedSealOnce(CancellationToken token)
        {
            RequireStoppedSealProducerBudget(token);
            lock (gate)
            {
                if (published) throw new InvalidOperationException("Stopped seal already published.");
                Verify();
                published = true;
            }
        }

        internal void RequirePublishedStoppedSealForLeave(ConsoleOwnerGameBootstrapIssuer exact)
        {
            lock (gate)
            {
                RequireIssuer(exact);
                if (!published || refused) throw new InvalidOperationException("Stopped seal not published.");
                Verify();
            }
        }

        private void RequireIssuer(ConsoleOwnerGameBootstrapIssuer exact)
        {
            if (!ReferenceEquals(issuer, exact)) throw new UnauthorizedAccessException("Restart grant of another issuer.");
        }

        private void Verify()
        {
            try { issuer.sessions.VerifyCompletedArchive(attempt); }
            catch { refused = true; throw; }
        }
    }
}
