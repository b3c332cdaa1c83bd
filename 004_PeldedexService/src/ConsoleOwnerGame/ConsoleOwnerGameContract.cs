/*
 * Immutable records that describe an owner game reservation, request and challenge; the request
 * and challenge share their revision, target, request id, nonce, epoch and millisecond timing
 * fields.
 */
using System.Security.Principal;
using System.Threading.Channels;
using Peldedex.Service.ConsoleOwner;

namespace Peldedex.Service.ConsoleOwnerGame;

internal sealed record ConsoleOwnerGameReservation(Guid RequestId,string OwnerEpoch,ulong AdmittedMilliseconds,ulong DeadlineMilliseconds);
/// <summary>
/// Holds the request id, epoch and timing both as its own fields and again through Reservation.
/// </summary>
internal sealed record ConsoleOwnerGameRequest(int Revision,ConsoleOwnerGameTarget Target,Guid RequestId,string Nonce,string OwnerEpoch,ulong AdmittedMilliseconds,ulong DeadlineMilliseconds,ConsoleOwnerGameOperation Operation,ConsoleOwnerGameReservation Reservation);
/// <summary>
/// Where the request carries an operation and reservation, the challenge carries the owner's
/// process identity.
/// </summary>
internal sealed record ConsoleOwnerGameChallenge(int Revision,ConsoleOwnerGameTarget Target,Guid RequestId,string Nonce,string OwnerEpoch,ulong AdmittedMilliseconds,ulong DeadlineMilliseconds,ConsoleOwnerProcessIdentity Owner);
