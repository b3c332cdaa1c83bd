/*
 * Models the protected email record: the settings-plus-password value that is serialized and
 * encrypted, and the versioned envelope storing its base64 ciphertext.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Notifications;
using Peldedex.Core.Persistence;
using Peldedex.Core.Serialization;
using Peldedex.Core.Paths;
using Peldedex.Service.Diagnostics;
using Peldedex.Service.RemotePortal;

namespace Peldedex.Service.Notifications;

/// <summary>Non-secret email settings plus the password.</summary>
internal sealed record EmailSecretSettings(EmailSettings Settings, string? Password);

internal sealed record EmailEncryptedDocument
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Defaults to the current version; readers reject any other.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public required string Protected { get; init; }
}
