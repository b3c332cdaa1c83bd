/*
 * Issues a game session's bootstrap. It first checks that the stored profile and the exact
 * retained adapter package still match the selection. It then reads the Service's own kernel
 * identity and writes a bootstrap body under a new admission id, holding a fresh 32-byte random
 * value and the serialized profile. The store is kept for the owner start only after Issue
 * succeeds, and the body is handed to Clear whatever the outcome. Any failure faults the issuer.
 */
using System.Security.Cryptography;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Updates;
using Peldedex.Service.ConsoleOwner;
using Peldedex.Service.Hosting;
using Peldedex.Service.Packages;

namespace Peldedex.Service.ConsoleOwnerGame;

internal sealed partial class ConsoleOwnerGameBootstrapIssuer
{
    /// <summary>
    /// Assigned through the object initializer at creation and inherited by the next issuer; the
    /// owner start and client open require it.
    /// </summary>
    private PeldedexUpdateEndpoint? endpoint;
    /// <summary>
    /// Stays null until Issue succeeds, and StartOwnerAndAuthenticateAsync refuses to run without
    /// it.
    /// </summary>
    private ConsoleOwnerGameBootstrapStore? bootstrap;

    /// <summary>
    /// Reserves a first session for the binding: the profile and its retained adapter package
    /// must still be the signed selection, then the private bootstrap is issued under a fresh
    /// admission and read back exactly.
    /// </summary>
    internal static async Task<ConsoleOwnerGameBootstrapIssuer> ReserveAndPublishAsync(
        PeldedexPaths paths, ConsoleOwnerBinding binding, GameAdapterRepositoryV2ActivationCoordinator activation,
        PeldedexUpdateEndpoint endpoint, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(activation);
        var issuer = new ConsoleOwnerGameBootstrapIssuer(paths, binding)
        {
            endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint)),
        };
        await issuer.ReserveAndPublishCoreAsync(activation, token).ConfigureAwait(false);
        return issuer;
    }

    private async Task ReserveAndPublishCoreAsync(GameAdapterRepositoryV2ActivationCoordinator activation, CancellationToken token)
    {
        try
        {
            Enter(IssuerPhase.Reserve);
            // A missing profile is a data error, not a silent skip.
            var profile = await new ServerProfileStore(paths).GetAsync(Selection.ProfileId, token).ConfigureAwait(false)
                ?? throw new InvalidDataException("Console-owner game profile absent.");
            ConsoleOwnerGameBootstrapPolicy.RequireProfileBinding(profile, Selection);
            // Every signed package field of the selection has to match a retained package exactly.
            await activation.LoadExactRetainedPackageAsync(new ExactGameAdapterPackageV2Selection(
                Selection.PackageId, Selection.PackageVersion, Selection.PublisherId, Selection.SigningKeyId,
                Selection.PackageSequence, Selection.UnsignedEnvelopeSha256, Selection.AdapterArchiveSha256), token).ConfigureAwait(false);
            // Last cancellation point before anything is written.
            token.ThrowIfCancellationRequested();
            Enter(IssuerPhase.Publish);
            var reader = new WindowsKernelProcessIdentityReader();
            KernelProcessIdentitySnapshot self;
            // The handle to the Service's own process is disposed straight after its identity is
            // read.
            using (var proof = reader.Open(checked((uint)Environment.ProcessId))) self = proof.ReadIdentity();
            var service = new ConsoleOwnerProcessIdentity(self.ProcessId, self.StartedAtFileTimeUtc, self.SessionId, self.ExecutablePath);
            var store = new ConsoleOwnerGameBootstrapStore(paths, Guid.NewGuid());
            var now = ConsoleOwnerStatusClock.Now();
            // Version 2 body: the issue time is now, and the deadline is now plus the policy's
            // admission milliseconds.
            var body = new ConsoleOwnerGameBootstrapBody(
                2, store.AdmissionId, Selection, service, now, now + ConsoleOwnerGameBootstrapPolicy.AdmissionMilliseconds,
                RandomNumberGenerator.GetBytes(32), ConsoleOwnerJson.Write(profile));
            // Clear runs on the body even when Issue throws.
            try { store.Issue(body, now); }
            finally { ConsoleOwnerGameBootstrapStore.Clear(body); }
            lock (stateGate) bootstrap = store;
        }
        catch { Fault(token, null); throw; }
    }
}
