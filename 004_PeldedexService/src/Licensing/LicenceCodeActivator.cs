/*
 * Every path ends with a fresh edition status read, including a malformed code and a declined
 * transfer, so callers always get the current status together with the message.
 */
using Peldedex.Core.Edition;
using Peldedex.Core.Licensing;
using Peldedex.Service.Edition;

namespace Peldedex.Service.Licensing;

/// <summary>
/// Activates a typed licence code for the pipe: the code is normalized, the licence server asked,
/// and the edition read again, so the reply carries the status the activation left.
/// </summary>
public sealed class LicenceCodeActivator : ILicenceCodeActivator
{
    private readonly LicenceMaintenance _maintenance;
    private readonly PeldedexEditionCoordinator _edition;

    public LicenceCodeActivator(LicenceMaintenance maintenance, PeldedexEditionCoordinator edition)
    {
        _maintenance = maintenance;
        _edition = edition;
    }

    public async Task<LicenceActivationResult> ActivateAsync(string code, CancellationToken cancellationToken)
    {
        var normalized = LicenceCode.Normalize(code);
        // A code that does not normalize never reaches the server; the message is built from the
        // prefix and body length constants.
        if (normalized is null)
        {
            return await ResultAsync(false, $"That is not a licence code. A code starts with {LicenceCode.Prefix} and has {LicenceCode.BodyLength} more letters and digits.", cancellationToken).ConfigureAwait(false);
        }

        var outcome = await _maintenance.ActivateCodeAsync(normalized, cancellationToken).ConfigureAwait(false);
        // Read after the activation attempt, so it reflects whatever the maintenance step stored.
        var status = await _edition.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        // A Licence outcome counts as success only if the edition has left demo. A licence that
        // arrived but still leaves the status in demo is reported as a failure, using the
        // licence's own message when it has one. Refused and every other outcome are also
        // failures.
        return outcome switch
        {
            LicenceServerOutcome.Licence when !status.IsDemo => new LicenceActivationResult(true, "The licence is active. This is now the full version.", status),
            LicenceServerOutcome.Licence => new LicenceActivationResult(false, status.Licence?.Message ?? "The licence could not be used on this machine.", status),
            LicenceServerOutcome.Refused => new LicenceActivationResult(false, "The licence server refused this code.", status),
            _ => new LicenceActivationResult(false, "The licence server could not be reached. Check the connection and try again.", status),
        };
    }

    public async Task<LicenceActivationResult> DeclineTransferAsync(string offerId, CancellationToken cancellationToken)
    {
        var declined = await _maintenance.DeclineTransferAsync(offerId, cancellationToken).ConfigureAwait(false);
        // A decline never counts as accepted; the returned flag only chooses which message is
        // shown.
        return await ResultAsync(
            false,
            declined ? "The licence stays with the other installation." : "That transfer offer is no longer open.",
            cancellationToken).ConfigureAwait(false);
    }

    private async Task<LicenceActivationResult> ResultAsync(bool accepted, string message, CancellationToken cancellationToken)
        => new(accepted, message, await _edition.GetStatusAsync(cancellationToken).ConfigureAwait(false));
}
