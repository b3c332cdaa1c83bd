using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Licensing;

/// <summary>
/// The signed JSON envelope exactly as received.
/// </summary>
public sealed record SignedDocument(
    [property: JsonPropertyName("schema")] int Schema,
    [property: JsonPropertyName("document")] string Document,
    [property: JsonPropertyName("signature")] string Signature,
    [property: JsonPropertyName("keyId")] string KeyId);

/// <summary>
/// A verified licence.
/// </summary>
public sealed record LicenceDocument(
    string LicenceId,
    string Installation,
    string Machine,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset RenewAfterUtc,
    bool Confirmed,
    int Seats,
    bool CameFromDemo,
    string Source);

/// <summary>
/// A refusal of a licence.
/// </summary>
/// <param name="Code">
/// The refusal code, as the service named it.
/// </param>
/// <param name="IssuedAtUtc">
/// The time of the refusal.
/// </param>
public sealed record LicenceRefusal(
    string LicenceId,
    string Installation,
    string Code,
    DateTimeOffset IssuedAtUtc);
