/*
 * Immutable records naming a console-owner game target (session, binding hash, run and plan) and a
 * revisioned hello carrying that target, a request id and the peer's process identity.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Peldedex.Core.Packages;

namespace Peldedex.Service;

internal sealed record ConsoleOwnerGameTarget(
    Guid SessionId, string BindingSha256, Guid RunId, Guid PlanId);
internal sealed record ConsoleOwnerGameHello(
    int Revision, ConsoleOwnerGameTarget Target, Guid RequestId,
    ConsoleOwnerProcessIdentity Peer);
