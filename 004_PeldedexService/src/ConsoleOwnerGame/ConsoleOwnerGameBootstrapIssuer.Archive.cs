using Peldedex.Core.Paths;
using Peldedex.Service.ConsoleOwner;

namespace Peldedex.Service.ConsoleOwnerGame;

internal sealed partial class ConsoleOwnerGameBootstrapIssuer
{
    /// <summary>The archive steps of one session, begun and completed strictly in this order.</summary>
    internal enum ArchiveStep
    {
        Authenticated = 1, HoldingReceipt, MovedDirectory, CompatibleDirectory, ArchivedReceipt, Verified,
    }

    /// <summary>
    /// One archival of one session through one store. It keeps the profile lease and the archival
    /// pins it was given, records the receipt authenticated before the moves, and accepts the
    /// archived receipt only when it is that same receipt. Any failure refuses it for good.
    /// </summary>
    internal sealed class SessionArchiveAttempt
    {
        private readonly object gate = new();
        private readonly ConsoleOwnerGameSessionStore store;
        private ConsoleOwnerPrivateFiles.FileLease? lease;
        private ConsoleOwnerSessionArchivalPins? pins;
        private ConsoleOwnerGameReceipt? authenticated;
        private ArchiveStep? active;
        private int completed;
        private bool failed, sealedArchive;

        internal SessionArchiveAttempt(ConsoleOwnerGameSessionStore store, ConsoleOwnerBinding binding)
        {
            this.store = store ?? throw new ArgumentNullException(nameof(store));
            Binding = binding ?? throw new ArgumentNullException(nameof(binding));
        }

        internal ConsoleOwnerBinding Binding { get; }

        internal void RequireStore(ConsoleOwnerGameSessionStore exact)
        {
            lock (gate)
            {
                if (!ReferenceEquals(store, exact) || failed)
                    throw new UnauthorizedAccessException("Session archive store differs or archive refused.");
            }
        }

        internal void RetainProfileLease(ConsoleOwnerGameSessionStore exact, ConsoleOwnerPrivateFiles files, string path)
        {
            RequireStore(exact);
            lock (gate)
            {
                if (lease is not null) throw new InvalidOperationException("Profile lease already retained.");
                lease = files.TryLease(path) ?? throw new IOException("Game journal busy.");
            }
        }

        internal ConsoleOwnerSessionArchivalPins CreateAndRetainPins(
            ConsoleOwnerGameSessionStore exact, PeldedexPaths paths, ConsoleOwnerPrivateFiles files)
        {
            RequireStore(exact);
            lock (gate)
            {
                if (lease is null || pins is not null || completed != 0)
                    throw new InvalidOperationException("Archival pins need the lease and are made once.");
                return pins = new ConsoleOwnerSessionArchivalPins(paths, files, Binding);
            }
        }

        internal void BeginStep(ArchiveStep step)
        {
            lock (gate)
            {
                try
                {
                    if (failed || sealedArchive || pins is null || active is not null || (int)step != completed + 1)
                        throw new InvalidOperationException("Archive step cannot be skipped or replayed.");
                    lease!.Recheck();
                    active = step;
                }
                catch { failed = true; throw; }
            }
        }

        internal void CompleteStep(ArchiveStep step)
        {
            lock (gate)
            {
                try
                {
                    if (failed || active != step || (int)step != completed + 1)
                        throw new InvalidOperationException("Different archive step completion.");
                    if ((step is ArchiveStep.Authenticated or ArchiveStep.Verified) && authenticated is null)
                        throw new InvalidDataException("Archive receipt never authenticated.");
                    completed = (int)step;
                    active = null;
                }
                catch { failed = true; throw; }
            }
        }

        /// <summary>
        /// The first authenticated receipt is recorded; the one read back from the archive must
        /// equal it.
        /// </summary>
        internal void ObserveAuthenticated(ConsoleOwnerGameSessionStore exact, ConsoleOwnerGameReceipt receipt)
        {
            RequireStore(exact);
            lock (gate)
            {
                try
                {
                    if (receipt.Binding != Binding ||
                        active is not (ArchiveStep.Authenticated or ArchiveStep.Verified))
                        throw new InvalidDataException("Archive receipt observed out of step.");
                    if (active == ArchiveStep.Authenticated)
                    {
                        if (authenticated is not null) throw new InvalidOperationException("Archive receipt already observed.");
                        authenticated = receipt;
                    }
                    else if (receipt != authenticated)
                        throw new InvalidDataException("Archived receipt differs from the original.");
                }
                catch { failed = true; throw; }
            }
        }

        internal void Seal()
        {
            lock (gate)
            {
                if (failed || active is not null || completed != (int)ArchiveStep.Verified || sealedArchive)
                {
                    failed = true;
                    throw new InvalidDataException("Session archive incomplete.");
                }
                sealedArchive = true;
            }
        }

        internal void Refuse()
        {
            lock (gate) failed = true;
        }

        internal ConsoleOwnerSessionArchivalPins RequireCompletedPins(ConsoleOwnerGameSessionStore exact)
        {
            RequireStore(exact);
            lock (gate)
            {
                if (!sealedArchive || pins is null) throw new InvalidDataException("Session archive not sealed.");
                return pins;
            }
        }

        internal void RequireCompletedReceipt(ConsoleOwnerGameSessionStore exact, ConsoleOwnerGameReceipt receipt)
        {
            RequireStore(exact);
            lock (gate)
            {
                if (!sealedArchive || receipt != authenticated)
                {
                    failed = true;
                    throw new InvalidDataException("Archived receipt differs from the sealed archive.");
                }
            }
        }
    }
}
