/*
 * Declares the immutable records exchanged between a peer and a console owner (hello, challenge,
 * request, status reply), plus an envelope that carries a body with a MAC.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

// Wire messages are strict immutable records.
namespace Peldedex.Service.ConsoleOwner;
internal sealed record ConsoleOwnerHello(int Revision, Guid SessionId, string BindingSha256, Guid RequestId, ConsoleOwnerProcessIdentity Peer);
internal sealed record ConsoleOwnerChallenge(int Revision, Guid SessionId, string BindingSha256, Guid RequestId, string Nonce, string OwnerEpoch, ulong DeadlineMilliseconds, ConsoleOwnerProcessIdentity Owner);
/// <summary>
/// Repeats the challenge's Nonce, OwnerEpoch and DeadlineMilliseconds fields alongside the
/// operation to perform.
/// </summary>
internal sealed record ConsoleOwnerRequest(int Revision, Guid SessionId, string BindingSha256, Guid RequestId, string Nonce, string OwnerEpoch, ulong DeadlineMilliseconds, ConsoleOwnerOperation Operation);
internal sealed record ConsoleOwnerStatusReply(int Revision, Guid RequestId, string Nonce, ConsoleOwnerStatus Status);
/// <summary>
/// An envelope that keeps Body and its Mac as strings, tagged with a Kind.
/// </summary>
internal sealed record ConsoleOwnerSignedMessage(ConsoleOwnerMessageKind Kind, string Body, string Mac);
