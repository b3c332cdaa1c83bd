/*
 * Keeps one protected JSON file holding the current user's Feedback enrollment, and returns it for
 * normal use and for diagnostics. SaveAsync validates the enrollment, serializes it, runs it
 * through the injected protector and writes a versioned wrapper holding base64 ciphertext.
 * ReadAsync and GetDiagnosticSecretsAsync reverse those steps, bound the size at each stage and
 * run the same validation again. All four file operations take the same single-slot semaphore, so
 * within one instance a read, save, clear or diagnostic pass never overlaps another. Decrypted and
 * serialized cleartext buffers are zeroed after use.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Feedback;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Service.Diagnostics;

namespace Peldedex.Service;

internal sealed class FeedbackSecretStore
    : IDiagnosticSecretProvider
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Disallow turns any property
    /// not on the target type into a JsonException. ReadAsync reports that as InvalidDataException,
    /// and the diagnostic pass reports it as a failure. The same options are used for both the
    /// wrapper and the enrollment payload.
    /// </summary>
    internal static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web)
        {
            UnmappedMemberHandling =
                JsonUnmappedMemberHandling.Disallow
        };

    private readonly PeldedexPaths _paths;
    private readonly IFeedbackSecretProtector _protector;

    /// <summary>
    /// Single-slot semaphore that serializes every file access from this instance. Each method
    /// waits on it before entering the try that releases it, so Release only runs after a
    /// successful wait.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private readonly AtomicJsonStore _json = new();

    public FeedbackSecretStore(
        PeldedexPaths paths,
        IFeedbackSecretProtector protector)
    {
        _paths = paths;
        _protector = protector;
    }

    public DiagnosticSource Source =>
        DiagnosticSource.Feedback;

    /// <summary>
    /// Fixed location under the data directory. Every operation passes it to EnsurePlainPath,
    /// together with the root directory, before touching it.
    /// </summary>
    internal string FilePath =>
        Path.Combine(
            _paths.DataDirectory,
            "Secrets",
            "Feedback",
            "current-user-secrets.json");

    public async Task<FeedbackEnrollment?> ReadAsync(
        CancellationToken token)
    {
        await _gate
            .WaitAsync(token)
            .ConfigureAwait(false);

        try
        {
            OwnedArtifactRetention.EnsurePlainPath(
                _paths.RootDirectory,
                FilePath);

            // A missing file means nothing is enrolled, so it is returned as null rather than as
            // an error.
            if (!File.Exists(FilePath))
            {
                return null;
            }

            await using var input = new FileStream(
                FilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                4096,
                useAsync: true);

            // Rejects an empty file, and any file over 65536 bytes, before reading anything.
            if (input.Length is <= 0 or > 64L * 1024)
            {
                throw new InvalidDataException(
                    "The protected Feedback state is too large or invalid.");
            }

            // The buffer holds 65537 bytes. If the file grows after the length check, the loop
            // fills every byte and the check below throws rather than silently truncating.
            var bytes = new byte[64 * 1024 + 1];
            var length = 0;

            // A single Read on FileStream is not a length guarantee.
            // Keep reading until EOF or the one-byte sentinel proves overflow.
            while (length < bytes.Length)
            {
                var read = await input
                    .ReadAsync(
                        bytes.AsMemory(length),
                        token)
                    .ConfigureAwait(false);

                if (read == 0)
                {
                    break;
                }

                length += read;
            }

            if (length > 64 * 1024)
            {
                throw new InvalidDataException(
                    "The protected Feedback state is too large.");
            }

            var document = JsonSerializer
                .Deserialize<ProtectedDocument>(
                    bytes.AsSpan(0, length),
                    Json)
                ?? throw new InvalidDataException(
                    "The protected Feedback state is invalid.");

            // Only schema version 1 is accepted. The ciphertext bound is 64*1024/4*3 = 49152
            // base64 characters, which decode to at most 36864 bytes.
            if (document.SchemaVersion != 1 ||
                document.Ciphertext is not { Length: > 0 and <= 64 * 1024 / 4 * 3 })
            {
                throw new InvalidDataException(
                    "The protected Feedback state is invalid.");
            }

            byte[] cleartext;

            try
            {
                cleartext = _protector.Unprotect(
                    Convert.FromBase64String(
                        document.Ciphertext));
            }
            catch (FormatException)
            {
                // Malformed base64 is rethrown as CryptographicException asking for relinking, so
                // callers treat it as a credential problem rather than a parse error.
                throw new CryptographicException(
                    "Feedback credentials need safe relinking.");
            }

            try
            {
                // Caps the decrypted payload at 16384 bytes before it is parsed.
                if (cleartext.Length > 16 * 1024)
                {
                    throw new InvalidDataException(
                        "The Feedback credential document is too large.");
                }

                var value = JsonSerializer
                    .Deserialize<FeedbackEnrollment>(
                        cleartext,
                        Json)
                    ?? throw new InvalidDataException(
                        "The Feedback credential document is invalid.");

                Validate(value);

                return value;
            }
            finally
            {
                // Zeroes the decrypted bytes whether parsing and validation succeed or throw. The
                // returned enrollment holds its own deserialized strings, so it does not depend on
                // this buffer.
                CryptographicOperations.ZeroMemory(cleartext);
            }
        }
        catch (JsonException)
        {
            // Covers JsonException from either deserialization, including unknown properties, and
            // reports it as InvalidDataException.
            throw new InvalidDataException(
                "The protected Feedback state is invalid.");
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(
        FeedbackEnrollment value,
        CancellationToken token)
    {
        // Never let a malformed payload targeted at another install overwrite
        // this user's valid protected device key.
        Validate(value);

        // Serialized before the gate is taken. The outer finally zeroes these bytes even if the
        // wait is cancelled or the write fails.
        var clear = JsonSerializer.SerializeToUtf8Bytes(value, Json);

        try
        {
            await _gate
                .WaitAsync(token)
                .ConfigureAwait(false);

            try
            {
                OwnedArtifactRetention.EnsurePlainPath(
                    _paths.RootDirectory,
                    FilePath);

                // The protector's output is base64-encoded into a version 1 wrapper and handed to
                // AtomicJsonStore for the write.
                await _json
                    .WriteAsync(
                        FilePath,
                        new ProtectedDocument(
                            1,
                            Convert.ToBase64String(
                                _protector.Protect(clear))),
                        token)
                    .ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    public async Task ClearAsync(
        CancellationToken token)
    {
        await _gate
            .WaitAsync(token)
            .ConfigureAwait(false);

        try
        {
            OwnedArtifactRetention.EnsurePlainPath(
                _paths.RootDirectory,
                FilePath);

            // File.Delete does not throw for an absent file whose folder exists, so clearing twice
            // is not an error.
            File.Delete(FilePath);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Checks every enrollment that is saved or loaded. It first checks the shape of each field,
    /// then confirms that the private key, public key and fingerprint all describe one P-256 key.
    /// Field failures throw InvalidDataException; key mismatches throw CryptographicException.
    /// </summary>
    private static void Validate(
        FeedbackEnrollment value)
    {
        var numberRangeValid =
            value.ObservedUsageSeconds is >= 0
            and <= 7776000;

        // Optional fields are checked only when present, but a linked enrollment must have a
        // positive account id and a device secret. The fingerprint must be exactly 64 lowercase
        // hex characters, which is the form computed from SHA-256 below.
        if (!FeedbackProtocol.IsUuid(
                value.InstallationId) ||
            value.PrivateKey is not
                { Length: >= 100 and <= 2048 } ||
            value.PublicKey is not
                { Length: >= 64 and <= 512 } ||
            value.KeyFingerprint is not
                { Length: 64 } ||
            !value.KeyFingerprint.All(c =>
                c is >= '0' and <= '9'
                or >= 'a' and <= 'f') ||
            value.DeviceSecret is not null &&
                !FeedbackProtocol.IsSecret(
                    value.DeviceSecret) ||
            value.PairingId is not null &&
                !FeedbackProtocol.IsUuid(
                    value.PairingId) ||
            value.UserCode is not null &&
                !FeedbackProtocol.IsUserCode(
                    value.UserCode) ||
            value.PairingExpiresAt is < 0 or >
                253402300799 ||
            value.LastHeartbeatAt is not null &&
                !FeedbackProtocol.IsUnixTime(
                    value.LastHeartbeatAt.Value) ||
            value.LastSuccessfulSyncAt is not null &&
                !FeedbackProtocol.IsUnixTime(
                    value.LastSuccessfulSyncAt.Value) ||
            value.DisplayName is { Length: > 120 } ||
            value.DisplayName?.Any(char.IsControl) == true ||
            value.AccountId < 0 ||
            !numberRangeValid ||
            value.Linked && (
                value.AccountId <= 0 ||
                value.DeviceSecret is null))
        {
            throw new InvalidDataException(
                "The protected Feedback enrollment is invalid.");
        }

        using var key = ECDsa.Create();

        var privateKey =
            Convert.FromBase64String(value.PrivateKey);

        try
        {
            // The private key must be a PKCS#8 blob that is consumed to its last byte and holds a
            // 256-bit key. Trailing bytes or any other key size are rejected.
            key.ImportPkcs8PrivateKey(
                privateKey,
                out var privateConsumed);

            if (privateConsumed != privateKey.Length ||
                key.KeySize != 256)
            {
                throw new CryptographicException();
            }
        }
        finally
        {
            // Zeroes the decoded private key bytes whether the import succeeds or throws.
            CryptographicOperations.ZeroMemory(privateKey);
        }

        var publicKey =
            key.ExportSubjectPublicKeyInfo();

        // The public key derived from the private key must equal the stored base64
        // SubjectPublicKeyInfo, and its SHA-256 must equal the fingerprint. The curve must also be
        // NIST P-256, so a stored public key cannot be paired with a different private key.
        if (Convert.ToBase64String(publicKey) !=
                value.PublicKey ||
            Convert.ToHexString(
                    SHA256.HashData(publicKey))
                .ToLowerInvariant() !=
                value.KeyFingerprint ||
            key.ExportParameters(false)
                .Curve.Oid.Value !=
                ECCurve.NamedCurves.nistP256.Oid.Value)
        {
            throw new CryptographicException(
                "Feedback key identity is invalid.");
        }
    }

    /// <summary>
    /// On-disk wrapper holding the schema version and the base64 of the protector's output.
    /// </summary>
    private sealed record ProtectedDocument(
        int SchemaVersion,
        string? Ciphertext);

    /// <summary>
    /// Repeats ReadAsync's decoding and validation on a file read through DiagnosticPinnedTextFile,
    /// capped at 65536 bytes. On success it returns the non-empty private key, device secret and
    /// user code as a complete snapshot. Any of the listed exception types becomes an incomplete
    /// snapshot with no values and a failure built from this source, rather than propagating.
    /// </summary>
    public async Task<DiagnosticSecretSnapshot> GetDiagnosticSecretsAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate
            .WaitAsync(cancellationToken)
            .ConfigureAwait(false);

        try
        {
            var file = await DiagnosticPinnedTextFile
                .ReadAsync(
                    _paths.RootDirectory,
                    FilePath,
                    maximumBytes: 64 * 1024,
                    tail: false,
                    cancellationToken)
                .ConfigureAwait(false);

            // A missing file is reported as complete with nothing to hide.
            if (file is null)
            {
                return DiagnosticSecretSnapshot.CompleteEmpty;
            }

            try
            {
                var document = JsonSerializer.Deserialize<ProtectedDocument>(
                        file.Bytes,
                        Json)
                    ?? throw new InvalidDataException(
                        "The protected Feedback state is invalid.");

                if (document.SchemaVersion != 1 ||
                    document.Ciphertext is not { Length: > 0 and <= 64 * 1024 / 4 * 3 })
                {
                    throw new InvalidDataException(
                        "The protected Feedback state is invalid.");
                }

                var cleartext = _protector.Unprotect(
                    Convert.FromBase64String(document.Ciphertext));

                try
                {
                    if (cleartext.Length > 16 * 1024)
                    {
                        throw new InvalidDataException(
                            "The Feedback credential document is too large.");
                    }

                    var value = JsonSerializer.Deserialize<FeedbackEnrollment>(
                            cleartext,
                            Json)
                        ?? throw new InvalidDataException(
                            "The Feedback credential document is invalid.");

                    Validate(value);

                    // Null or empty optional secrets are dropped; Cast only narrows string? to
                    // string.
                    return new DiagnosticSecretSnapshot(
                        new[] { value.PrivateKey, value.DeviceSecret, value.UserCode }
                            .Where(v => !string.IsNullOrEmpty(v))
                            .Cast<string>()
                            .ToArray(),
                        true,
                        null);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(cleartext);
                }
            }
            finally
            {
                // Zeroes the raw file bytes even when decoding or validation throws.
                CryptographicOperations.ZeroMemory(file.Bytes);
            }
        }
        catch (Exception exception) when (
            exception is CryptographicException or InvalidDataException or IOException
            or UnauthorizedAccessException or FormatException or JsonException)
        {
            return new DiagnosticSecretSnapshot(
                [],
                false,
                DiagnosticPreparationFailure.From(Source, exception));
        }
        finally
        {
            _gate.Release();
        }
    }
}
