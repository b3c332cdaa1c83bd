/*
 * Immutable records describe a game challenge, a reservation and a request that share a request
 * id, owner epoch and millisecond admission-to-deadline window, and compare by value.
 */
using System;

namespace Peldedex.Service;

internal sealed record ConsoleOwnerGameChallenge(int Revision, ConsoleOwnerGameTarget Target, Guid RequestId, string Nonce, string OwnerEpoch, ulong AdmittedMilliseconds, ulong DeadlineMilliseconds, ConsoleOwnerProcessIdentity Owner);

internal sealed record ConsoleOwnerGameReservation(Guid RequestId, string OwnerEpoch, ulong AdmittedMilliseconds, ulong DeadlineMilliseconds);

/// <summary>
/// Carries every challenge field except the owner identity, adding an operation and a nested
/// reservation.
/// </summary>
internal sealed record ConsoleOwnerGameRequest(int Revision, ConsoleOwnerGameTarget Target, Guid RequestId, string Nonce, string OwnerEpoch, ulong AdmittedMilliseconds, ulong DeadlineMilliseconds, ConsoleOwnerGameOperation Operation, ConsoleOwnerGameReservation Reservation);
