/*
 * Holds one console-owner status failure snapshot together with a schema version, admission,
 * profile and session ids, and two digest strings.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Service.ConsoleOwner;

namespace Peldedex.Service;

internal sealed record ConsoleOwnerStatusFailureRecord(
    int SchemaVersion,
    Guid AdmissionId,
    Guid ProfileId,
    Guid SessionId,
    string BindingSha256,
    string NativeGenerationSha256,
    ConsoleOwnerStatusFailureSnapshot Failure
);
