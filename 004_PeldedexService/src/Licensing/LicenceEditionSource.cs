using Peldedex.Core.Edition;
using Peldedex.Core.Licensing;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Service.Edition;

namespace Peldedex.Service.Licensing;

/// <summary>
/// The edition a full build runs as: the full version only while the stored licence verifies under
/// the pinned keys, names this installation and machine, has not expired by the licence clock and
/// has not been refused since it was issued. Without one the copy is limited as unlicensed. A demo
/// build stays the demo whatever is stored.
/// </summary>
public sealed class LicenceEditionSource : IEditionSource
{
    private readonly PeldedexPaths _paths;
    private readonly IInstallationIdentity _identity;
    private readonly LicenceTrust _trust;
    private readonly LicenceClock _clock;
    private readonly TimeProvider _time;
    private readonly AtomicJsonStore _json = new();

    public LicenceEditionSource(
        PeldedexPaths paths,
        IInstallationIdentity identity,
        LicenceTrust trust,
        LicenceClock clock,
        TimeProvider time)
    {
        _paths = paths;
        _identity = identity;
        _trust = trust;
        _clock = clock;
        _time = time;
    }

    /// <summary>The installation a licence must name.</summary>
    public InstallationHandle Installation => _identity.Get();

    public async Task<EditionSourceAnswer?> ReadAsync(CancellationToken cancellationToken)
    {
        if (PeldedexBuild.IsDemo)
        {
            return await new BuildEditionSource(_paths, demoBuild: true).ReadAsync(cancellationToken).ConfigureAwait(false);
        }

        var signed = await ReadSignedAsync(LicenceFiles.LicencePath(_paths), cancellationToken).ConfigureAwait(false);
        if (signed is null)
        {
            return Unlicensed(PeldedexLicenceState.NotActivated, null, "No licence is active on this machine.");
        }

        var handle = Installation;
        var licence = _trust.ReadLicence(signed, handle.Thumbprint, handle.MachineHash);
        if (licence is null)
        {
            // A licence of another installation, for example one copied over from the old machine,
            // can be moved here; anything else stored is no licence at all.
            return _trust.ReadLicenceOfAnotherInstallation(signed, handle.Thumbprint, handle.MachineHash) is { } other
                ? Unlicensed(PeldedexLicenceState.NotActivated, other.ExpiresAtUtc,
                    "The stored licence belongs to another installation.",
                    new PeldedexLicenceTransferOffer(other.LicenceId))
                : Unlicensed(PeldedexLicenceState.NotActivated, null, "The stored licence could not be verified.");
        }

        var refusalDocument = await ReadSignedAsync(LicenceFiles.RefusalPath(_paths), cancellationToken).ConfigureAwait(false);
        if (refusalDocument is not null
            && _trust.ReadRefusal(refusalDocument, handle.Thumbprint) is { } refusal
            && refusal.LicenceId == licence.LicenceId
            && refusal.IssuedAtUtc >= licence.IssuedAtUtc)
        {
            return Unlicensed(PeldedexLicenceState.Refused, licence.ExpiresAtUtc, $"The licence server refused this licence ({refusal.Code}).");
        }

        if (await _clock.NowAsync(cancellationToken).ConfigureAwait(false) >= licence.ExpiresAtUtc)
        {
            return Unlicensed(PeldedexLicenceState.Expired, licence.ExpiresAtUtc, "The licence has expired.");
        }

        return new EditionSourceAnswer(
            PeldedexEditionKind.Full,
            null,
            "Licence " + licence.LicenceId,
            new PeldedexLicenceSummary(
                licence.Confirmed ? PeldedexLicenceState.Licensed : PeldedexLicenceState.FirstLicence,
                licence.ExpiresAtUtc,
                "Licensed."));
    }

    /// <summary>The stored licence when it verifies for this installation, whatever its expiry.</summary>
    internal async Task<LicenceDocument?> ReadLicenceAsync(CancellationToken cancellationToken)
    {
        var signed = await ReadSignedAsync(LicenceFiles.LicencePath(_paths), cancellationToken).ConfigureAwait(false);
        var handle = Installation;
        return signed is null ? null : _trust.ReadLicence(signed, handle.Thumbprint, handle.MachineHash);
    }

    /// <summary>The stored licence when it verifies but names another installation or machine.</summary>
    internal async Task<LicenceDocument?> ReadLicenceOfAnotherInstallationAsync(CancellationToken cancellationToken)
    {
        var signed = await ReadSignedAsync(LicenceFiles.LicencePath(_paths), cancellationToken).ConfigureAwait(false);
        var handle = Installation;
        return signed is null ? null : _trust.ReadLicenceOfAnotherInstallation(signed, handle.Thumbprint, handle.MachineHash);
    }

    private async Task<SignedDocument?> ReadSignedAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            return await _json.ReadAsync<SignedDocument>(path, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    private static EditionSourceAnswer Unlicensed(
        PeldedexLicenceState state,
        DateTimeOffset? expiresAtUtc,
        string message,
        PeldedexLicenceTransferOffer? transfer = null)
        => new(
            PeldedexEditionKind.Demo,
            null,
            "No licence",
            new PeldedexLicenceSummary(state, expiresAtUtc, message, transfer),
            PeldedexLimitReason.NoLicence);
}
