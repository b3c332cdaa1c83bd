/*
 * Defines the immutable records for a console-owner game's status, the reply that wraps it, a
 * final service acknowledgement and a signed message envelope. They hold data only, with no
 * behaviour of their own.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using Peldedex.Core.Acquisition;
using Peldedex.Core.Domain;

namespace Peldedex.Service;

/// <summary>
/// Resources defaults to null, and JSON output omits the property while it is null.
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
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    ConsoleOwnerGameResourceRetirement? Resources = null);

/// <summary>
/// The reply carries the status together with the RequestId and Nonce.
/// </summary>
internal sealed record ConsoleOwnerGameStatusReply(int Revision, Guid RequestId, string Nonce, ConsoleOwnerGameStatus Status);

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

/// <summary>
/// The values are Command=0 through Goodbye=3, so reordering them changes any numeric encoding.
/// </summary>
internal enum ConsoleOwnerGameMessageKind { Command, Result, Update, Goodbye }

/// <summary>
/// Body is carried as a string, with Kind telling how to read it and Mac kept beside it.
/// </summary>
internal sealed record ConsoleOwnerGameSignedMessage(int Revision, ConsoleOwnerGameMessageKind Kind, string Body, string Mac);
