using System.Text.Json;
using Microsoft.Extensions.Logging;
using Peldedex.Core.Licensing;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Service.Licensing;

/// <summary>
/// Asks the licence server for a licence (by code, or renewal once a licence's renew-after time has
/// passed) and keeps what it answers: a licence only when it verifies for this installation and
/// machine, a refusal only when it is signed for this installation. The token a request carries is
/// this installation's key thumbprint and the next value its machine hash, the two a licence must
/// name.
/// </summary>
public sealed class LicenceMaintenance
{
    private readonly PeldedexPaths _paths;
    private readonly LicenceTrust _trust;
    private readonly ILicenceServer _server;
    private readonly LicenceEditionSource _source;
    private readonly LicenceClock _clock;
    private readonly TimeProvider _time;
    private readonly ILogger<LicenceMaintenance> _logger;
    private readonly AtomicJsonStore _json = new();
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LicenceMaintenance(
        PeldedexPaths paths,
        LicenceTrust trust,
        ILicenceServer server,
        LicenceEditionSource source,
        LicenceClock clock,
        TimeProvider time,
        ILogger<LicenceMaintenance> logger)
    {
        _paths = paths;
        _trust = trust;
        _server = server;
        _source = source;
        _clock = clock;
        _time = time;
        _logger = logger;
    }

    /// <summary>Activates a normalized licence code.</summary>
    public async Task<LicenceServerOutcome> ActivateCodeAsync(string code, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var handle = _source.Installation;
            var answer = await _server.ActivateCodeAsync(code, handle.Thumbprint, handle.MachineHash, cancellationToken).ConfigureAwait(false);
            return await KeepAsync(answer, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Renews the stored licence once its renew-after time has passed.</summary>
    public async Task<LicenceServerOutcome?> RenewIfDueAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var licence = await _source.ReadLicenceAsync(cancellationToken).ConfigureAwait(false);
            if (licence is null || await _clock.NowAsync(cancellationToken).ConfigureAwait(false) < licence.RenewAfterUtc)
            {
                return null;
            }

            var handle = _source.Installation;
            var answer = await _server.RenewAsync(licence.LicenceId, handle.Thumbprint, handle.MachineHash, cancellationToken).ConfigureAwait(false);
            var outcome = await KeepAsync(answer, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Licence renewal: {Outcome}.", outcome);
            return outcome;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Declines moving another installation's licence here: that stored licence is removed, so this
    /// copy no longer offers the transfer. Returns false when the offer is not the stored one.
    /// </summary>
    public async Task<bool> DeclineTransferAsync(string offerId, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var other = await _source.ReadLicenceOfAnotherInstallationAsync(cancellationToken).ConfigureAwait(false);
            if (other is null || other.LicenceId != offerId)
            {
                return false;
            }

            File.Delete(LicenceFiles.LicencePath(_paths));
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<LicenceServerOutcome> KeepAsync(LicenceServerAnswer answer, CancellationToken cancellationToken)
    {
        if (answer.Outcome == LicenceServerOutcome.Unreachable)
        {
            return LicenceServerOutcome.Unreachable;
        }

        var signed = Parse(answer.LicenceDocument);
        var handle = _source.Installation;
        if (answer.Outcome == LicenceServerOutcome.Licence)
        {
            // A licence that does not verify for this installation and machine is not kept.
            if (signed is null || _trust.ReadLicence(signed, handle.Thumbprint, handle.MachineHash) is null)
            {
                _logger.LogWarning("The licence server returned a licence that does not verify for this installation.");
                return LicenceServerOutcome.Refused;
            }

            await _json.WriteAsync(LicenceFiles.LicencePath(_paths), signed, cancellationToken).ConfigureAwait(false);
            File.Delete(LicenceFiles.RefusalPath(_paths));
            return LicenceServerOutcome.Licence;
        }

        if (signed is not null && _trust.ReadRefusal(signed, handle.Thumbprint) is not null)
        {
            await _json.WriteAsync(LicenceFiles.RefusalPath(_paths), signed, cancellationToken).ConfigureAwait(false);
        }

        return LicenceServerOutcome.Refused;
    }

    private static SignedDocument? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<SignedDocument>(text);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
