/*
 * Holds the stored salt, hash and iteration count used to check a web-access password, tagged with
 * a schema version that defaults to 1.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Networking;

public sealed record WebAccessPasswordVerifier
{
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public required string Salt { get; init; }
    public required string Hash { get; init; }
    public required int Iterations { get; init; }
}
