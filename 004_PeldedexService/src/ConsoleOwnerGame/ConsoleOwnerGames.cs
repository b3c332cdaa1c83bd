/*
 * Immutable records carrying a console owner's game status snapshot, a reply that pairs that
 * snapshot with request identifiers, and a final service acknowledgement.
 */
using Peldedex.Service.ConsoleOwner;
using System.Text.Json.Serialization;

namespace Peldedex.Service.ConsoleOwnerGame;

/// <summary>
/// Resources defaults to null, and its JsonIgnore attribute on the generated property drops it from
/// System.Text.Json output whenever it is null.
/// </summary>
internal sealed record ConsoleOwnerGameStatus(
    Guid ProfileId,
    ConsoleOwnerGameTarget Target,
    long ReceiptRevision,
    ConsoleOwnerProcessIdentity Owner,
    ConsoleOwnerGameChild Child,
    ConsoleOwnerGamePhase Phase,
    ConsoleOwnerGameHold Hold,
    ConsoleOwnerGameStop Stop,
    string OwnerEpoch,
    ulong OwnerMilliseconds,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ConsoleOwnerGameResourceRetirement? Resources = null);

/// <summary>
/// Pairs one status snapshot with the RequestId and Nonce of its exchange.
/// </summary>
internal sealed record ConsoleOwnerGameStatusReply(
    int Revision,
    Guid RequestId,
    string Nonce,
    ConsoleOwnerGameStatus Status);

internal sealed record ConsoleOwnerGameFinalServiceAck(
    int Revision,
    ConsoleOwnerGameTarget Target,
    Guid RequestId,
    string Nonce,
    string OwnerEpoch,
    ulong AdmittedMilliseconds,
    ulong DeadlineMilliseconds,
    ConsoleOwnerGameReservation Reservation,
    long CompletedReceiptRevision,
    Guid TicketId,
    ulong RetiredAtMilliseconds,
    ConsoleOwnerProcessIdentity Service);
