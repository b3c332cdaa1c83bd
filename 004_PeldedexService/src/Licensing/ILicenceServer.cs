/*
 * Licensing contracts. The activator handles a code or declines a transfer offer by id. The server
 * activates by code or Steam ticket or renews a licence id, and each call carries token and next
 * strings. Every server call returns an answer holding an outcome and an optional licence
 * document.
 */
using Peldedex.Core.Edition;

namespace Peldedex.Service.Licensing;

public enum LicenceServerOutcome
{
    Licence,
    Refused,
    Unreachable
}

public interface ILicenceCodeActivator
{
    Task<LicenceActivationResult> ActivateAsync(string code, CancellationToken cancellationToken);
    Task<LicenceActivationResult> DeclineTransferAsync(string offerId, CancellationToken cancellationToken);
}

public interface ILicenceServer
{
    Task<LicenceServerAnswer> ActivateCodeAsync(string code, string token, string next, CancellationToken cancellationToken);
    Task<LicenceServerAnswer> ActivateSteamAsync(string steamTicket, string token, string next, CancellationToken cancellationToken);
    Task<LicenceServerAnswer> RenewAsync(string licenceId, string token, string next, CancellationToken cancellationToken);
}

/// <summary>The licence server's reply to one request: its outcome and the signed licence it returned.</summary>
public sealed record LicenceServerAnswer(LicenceServerOutcome Outcome, string? LicenceDocument = null);
