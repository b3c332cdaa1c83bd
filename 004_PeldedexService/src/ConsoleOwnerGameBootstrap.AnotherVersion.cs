/*
 * Defines immutable message records exchanged about one bootstrap target. The hello carries a
 * request id and the service's process identity. The challenge and admission records add a nonce,
 * owner and service identities, and issued and deadline millisecond times.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service;
/// <summary>
/// Names the target by admission and session ids plus three hash strings, and is embedded in each
/// message record below.
/// </summary>
internal sealed record ConsoleOwnerGameBootstrapTarget(
    Guid AdmissionId, Guid SessionId, string BindingSha256,
    string NativeGenerationSha256, string BodySha256);
internal sealed record ConsoleOwnerGameBootstrapHello(int Revision, ConsoleOwnerGameBootstrapTarget Target,
    Guid RequestId, ConsoleOwnerProcessIdentity Service);
/// <summary>
/// Challenge and admission have identical fields, so only their record type tells them apart.
/// </summary>
internal sealed record ConsoleOwnerGameBootstrapChallenge(int Revision,
    ConsoleOwnerGameBootstrapTarget Target, Guid RequestId, string Nonce,
    ConsoleOwnerProcessIdentity Owner, ConsoleOwnerProcessIdentity Service,
    ulong IssuedMilliseconds, ulong DeadlineMilliseconds);
internal sealed record ConsoleOwnerGameBootstrapAdmission(int Revision,
    ConsoleOwnerGameBootstrapTarget Target, Guid RequestId, string Nonce,
    ConsoleOwnerProcessIdentity Owner, ConsoleOwnerProcessIdentity Service,
    ulong IssuedMilliseconds, ulong DeadlineMilliseconds);
