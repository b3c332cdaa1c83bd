/*
 * Keeps the offsite backup credentials and data encryption keys in one JSON document, with each
 * value stored as a ciphertext from the protector under its own purpose string. Reads go through
 * ReadAsync and writes go through MutateAsync, and both hold the same single-slot semaphore, so
 * one instance never interleaves a read-modify-write with its other calls. A mutation callback
 * returns null to skip the write. Every document that is read, or is about to be written, passes
 * Validate first. Public methods unprotect values on demand for backups, key export and restore,
 * and for diagnostics that need the plaintext values to redact.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Serialization;
using Peldedex.Service.Diagnostics;
using Peldedex.Service.RemotePortal;

namespace Peldedex.Service.Backups;

/// <summary>
/// Which credentials the offsite backup secret document holds. Reporting booleans here
/// never exposes a ciphertext or the keys themselves.
/// </summary>
internal sealed record OffsiteSecretSummary(
    bool HasB2Credentials,
    bool HasS3Credentials,
    string? EncryptionKeyId,
    DateTimeOffset? KeysExportedUtc,
    bool HasLegacyPassphrase);

/// <summary>
/// Also serves as a diagnostic secret provider, handing the unprotected values to diagnostics so
/// they can be redacted from reports.
/// </summary>
internal sealed class OffsiteBackupSecretStore(PeldedexPaths paths, IRemotePortalSecretProtector protector)
    : IDiagnosticSecretProvider
{
    /// <summary>
    /// Each constant is passed to both Protect and Unprotect for one field, so a field's stored
    /// ciphertext and its reader always use the same purpose string.
    /// </summary>
    private const string KeyIdPurpose = "offsite-backups-b2-key-id";
    private const string KeyPurpose = "offsite-backups-b2-application-key";
    private const string S3KeyIdPurpose = "offsite-backups-s3-access-key-id";
    private const string S3SecretPurpose = "offsite-backups-s3-secret-access-key";
    private const string PassphrasePurpose = "offsite-backups-encryption-passphrase";
    private const string EncryptionKeyPurpose = "offsite-backups-encryption-key";
    /// <summary>
    /// Caps the older-key list; RestoreKeysAsync refuses to exceed it and Validate rejects any
    /// document holding more.
    /// </summary>
    internal const int MaximumPreviousKeys = 16;
    private readonly AtomicJsonStore json = new();
    /// <summary>
    /// One slot, so reads, mutations and the diagnostic read all run one at a time per instance.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public DiagnosticSource Source => DiagnosticSource.OffsiteBackups;

    public async Task<OffsiteSecretSummary> DescribeAsync(CancellationToken cancellationToken)
    {
        var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
        // A credential pair counts only when both halves are stored. The key id is found by
        // briefly unprotecting the key, and KeyIdOf zeroes that copy afterwards.
        return new OffsiteSecretSummary(
            document.B2KeyIdCiphertext is not null && document.B2ApplicationKeyCiphertext is not null,
            document.S3AccessKeyIdCiphertext is not null && document.S3SecretAccessKeyCiphertext is not null,
            document.EncryptionKeyCiphertext is null ? null : KeyIdOf(document.EncryptionKeyCiphertext),
            document.KeysExportedUtc,
            document.PassphraseCiphertext is not null);
    }

    public async Task<OffsiteB2Credentials?> GetB2CredentialsAsync(CancellationToken cancellationToken)
    {
        var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
        // A lone key id or a lone application key is treated as no B2 credentials at all.
        if (document.B2KeyIdCiphertext is null || document.B2ApplicationKeyCiphertext is null)
        {
            return null;
        }

        return new OffsiteB2Credentials(
            protector.Unprotect(document.B2KeyIdCiphertext, KeyIdPurpose),
            protector.Unprotect(document.B2ApplicationKeyCiphertext, KeyPurpose));
    }

    /// <summary>The S3 credential pair, or null until configured.</summary>
    public async Task<OffsiteS3Credentials?> GetS3CredentialsAsync(CancellationToken cancellationToken)
    {
        var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
        // As with B2, both halves must be present or the result is null.
        if (document.S3AccessKeyIdCiphertext is null || document.S3SecretAccessKeyCiphertext is null)
        {
            return null;
        }

        return new OffsiteS3Credentials(
            protector.Unprotect(document.S3AccessKeyIdCiphertext, S3KeyIdPurpose),
            protector.Unprotect(document.S3SecretAccessKeyCiphertext, S3SecretPurpose));
    }

    /// <summary>
    /// Returns the current data encryption key, creating and storing one when none exists yet.
    /// </summary>
    public async Task<byte[]> GetOrCreateEncryptionKeyAsync(CancellationToken cancellationToken)
    {
        byte[]? key = null;
        // Runs inside MutateAsync so that the check and the creation happen under the gate; two
        // concurrent callers cannot each create a different key.
        await MutateAsync(document =>
        {
            if (document.EncryptionKeyCiphertext is not null)
            {
                key = UnprotectKey(document.EncryptionKeyCiphertext);
                // Returning null tells MutateAsync not to write, while the existing key still
                // reaches the caller through the captured variable.
                return null!;
            }

            // UnprotectKey accepts only 32 bytes, so whatever CreateKey returns has to be that
            // length to be read back later.
            key = OffsiteBackupEnvelope.CreateKey();
            // A new key invalidates any earlier export, which now points at a different key.
            return document with
            {
                EncryptionKeyCiphertext = ProtectKey(key),
                KeysExportedUtc = null
            };
        }, cancellationToken).ConfigureAwait(false);
        // Set on both branches before MutateAsync returns. If Validate or the write throws, the
        // exception propagates and this line is never reached.
        return key!;
    }

    /// <summary>
    /// Every key this store holds, current first. Returns keys in memory only; the caller owns
    /// clearing them and must not retain them past the operation.
    /// </summary>
    public async Task<OffsiteKeyring> GetKeyringAsync(CancellationToken cancellationToken)
    {
        var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
        // The current key comes first, then the older keys in stored order; ExportKeysAsync relies
        // on this order when it writes content.Keys.
        var keys = new List<byte[]>();
        if (document.EncryptionKeyCiphertext is not null)
        {
            keys.Add(UnprotectKey(document.EncryptionKeyCiphertext));
        }

        // A document that never held older keys stores null here, which is read as an empty list.
        foreach (var previous in document.PreviousEncryptionKeyCiphertexts ?? [])
        {
            keys.Add(UnprotectKey(previous));
        }

        // The passphrase is included only when the document still stores one; otherwise the
        // keyring carries null.
        var passphrase = document.PassphraseCiphertext is null
            ? null
            : protector.Unprotect(document.PassphraseCiphertext, PassphrasePurpose);
        return new OffsiteKeyring(keys, passphrase);
    }

    /// <summary>Exports this machine's keys and offsite credentials as a keys file.</summary>
    /// <remarks>
    /// Nothing here writes the export anywhere; choosing where it goes stays with the caller.
    /// </remarks>
    public async Task<string> ExportKeysAsync(
        OffsiteBackupConfiguration configuration,
        DateTimeOffset now,
        string? machine,
        CancellationToken cancellationToken)
    {
        // Create the current key if one does not exist yet, so the export is not empty.
        var current = await GetOrCreateEncryptionKeyAsync(cancellationToken).ConfigureAwait(false);
        // Only the side effect of making sure a current key exists is needed here, so the returned
        // copy is wiped at once; the keyring reads it back below.
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(current);

        // Each of these calls takes the gate on its own, so the export is assembled from several
        // reads rather than from one snapshot.
        var keyring = await GetKeyringAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var b2 = await GetB2CredentialsAsync(cancellationToken).ConfigureAwait(false);
            var s3 = await GetS3CredentialsAsync(cancellationToken).ConfigureAwait(false);
            // The B2 section needs both stored credentials and a non-blank bucket name. The S3
            // section needs credentials plus an endpoint, a region and a bucket. The folder list
            // has either no entries or exactly one.
            var content = new OffsiteKeysFileContent(
                keyring.Keys,
                b2 is null || string.IsNullOrWhiteSpace(configuration.B2BucketName)
                    ? null
                    : new OffsiteKeysB2(
                        configuration.B2Enabled, configuration.B2BucketName, b2.KeyId, b2.ApplicationKey),
                s3 is null || configuration is null
                    || string.IsNullOrEmpty(configuration.S3Endpoint)
                    || string.IsNullOrEmpty(configuration.S3Region)
                    || string.IsNullOrEmpty(configuration.S3BucketName)
                    ? null
                    : new OffsiteKeysS3(
                        configuration.S3Enabled, configuration.S3Endpoint, configuration.S3Region,
                        configuration.S3BucketName, s3.AccessKeyId, s3.SecretAccessKey),
                string.IsNullOrWhiteSpace(configuration.DriveFolder)
                    ? []
                    : [new OffsiteKeysFolder(configuration.DriveEnabled, configuration.DriveFolder)],
                now,
                machine is { Length: > 0 and <= 64 } ? machine : null);
            return OffsiteKeysFile.Write(content);
        }
        finally
        {
            // Runs after Write has produced the text, whether it succeeded or threw, so the
            // plaintext keys do not outlive this call.
            foreach (var key in keyring.Keys)
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
            }
        }
    }

    /// <summary>
    /// Takes the keys and credentials from an earlier export.
    /// </summary>
    /// <remarks>
    /// The export's first key becomes the current key. Every key this machine held before stays
    /// readable as one of the older keys, which is how a replaced computer reads backups made
    /// before the replacement.
    /// </remarks>
    /// <param name="content">The decrypted export.</param>
    /// <param name="now">Recorded as the time the keys were last exported.</param>
    public Task RestoreKeysAsync(
        OffsiteKeysFileContent content, DateTimeOffset now, CancellationToken cancellationToken)
        => MutateAsync(document =>
        {
            // An export with no keys fails here, before anything is written.
            var current = content.Keys[0];
            var currentId = OffsiteBackupEnvelope.KeyId(current);

            var previous = new List<string>();
            // Seeding the set with the current id drops any later copy of the current key, both
            // from the export and from what this machine already held.
            var known = new HashSet<string>(StringComparer.Ordinal) { currentId };
            foreach (var key in content.Keys.Skip(1))
            {
                // Export keys keep their export order and are newly protected on this machine;
                // only the first copy of each key id is kept.
                if (known.Add(OffsiteBackupEnvelope.KeyId(key)))
                {
                    previous.Add(ProtectKey(key));
                }
            }

            // Anything this machine already held stays readable.
            foreach (var held in new[] { document.EncryptionKeyCiphertext }
                .Concat(document.PreviousEncryptionKeyCiphertexts ?? []))
            {
                if (held is not null && known.Add(KeyIdOf(held)))
                {
                    previous.Add(held);
                }
            }

            // The throw happens before the callback returns, so the stored document is left
            // untouched.
            if (previous.Count > MaximumPreviousKeys)
            {
                throw new InvalidOperationException(
                    "Peldedex already keeps the most older offsite keys it can.");
            }

            // A stored key that already is the export's current key keeps its existing ciphertext.
            var stored = document.EncryptionKeyCiphertext;
            // KeysExportedUtc is set because the restored export now matches the keys held here.
            // An empty older-key list is stored as null.
            var next = document with
            {
                EncryptionKeyCiphertext = stored is not null && KeyIdOf(stored) == currentId
                    ? stored
                    : ProtectKey(current),
                PreviousEncryptionKeyCiphertexts = previous.Count == 0 ? null : previous,
                KeysExportedUtc = now
            };

            // Credentials the export carries replace the stored ones; absent ones are left as they are.
            if (content.BackblazeB2 is { } b2)
            {
                next = next with
                {
                    B2KeyIdCiphertext = protector.Protect(b2.KeyId, KeyIdPurpose),
                    B2ApplicationKeyCiphertext = protector.Protect(b2.ApplicationKey, KeyPurpose)
                };
            }

            if (content.S3 is { } s3)
            {
                next = next with
                {
                    S3AccessKeyIdCiphertext = protector.Protect(s3.AccessKeyId, S3KeyIdPurpose),
                    S3SecretAccessKeyCiphertext = protector.Protect(s3.SecretAccessKey, S3SecretPurpose)
                };
            }

            return next;
        }, cancellationToken);

    /// <summary>
    /// Applies the credential part of the offsite backup settings.
    /// </summary>
    /// <remarks>
    /// A credential that is not supplied is left as it already is rather than cleared; removal
    /// happens only when the settings ask for it.
    /// </remarks>
    public Task ApplyAsync(OffsiteBackupSettingsPayload payload, CancellationToken cancellationToken)
        => MutateAsync(document =>
        {
            // The reference is tracked so that an untouched document can be recognised at the end.
            var current = document;
            // A clear request wins over any values supplied in the same payload.
            if (payload.ClearB2Credentials)
            {
                current = current with { B2KeyIdCiphertext = null, B2ApplicationKeyCiphertext = null };
            }
            else if (!string.IsNullOrEmpty(payload.B2KeyId) && !string.IsNullOrEmpty(payload.B2ApplicationKey))
            {
                current = current with
                {
                    B2KeyIdCiphertext = protector.Protect(payload.B2KeyId, KeyIdPurpose),
                    B2ApplicationKeyCiphertext = protector.Protect(payload.B2ApplicationKey, KeyPurpose)
                };
            }

            // An empty secret is not "remove the credentials": reading it as a clear would wipe
            // working credentials on an unrelated edit. Removal is explicit.
            if (payload.S3 is { ClearCredentials: true })
            {
                current = current with { S3AccessKeyIdCiphertext = null, S3SecretAccessKeyCiphertext = null };
            }
            else if (payload.S3 is
                     {
                         // A length pattern matches only non-null strings, so a missing or empty
                         // value leaves the S3 pair unchanged.
                         AccessKeyId.Length: > 0,
                         SecretAccessKey.Length: > 0
                     } s3)
            {
                current = current with
                {
                    S3AccessKeyIdCiphertext = protector.Protect(s3.AccessKeyId, S3KeyIdPurpose),
                    S3SecretAccessKeyCiphertext = protector.Protect(s3.SecretAccessKey, S3SecretPurpose)
                };
            }

            // When nothing changed, null skips the write, so a payload with no credential edits
            // leaves the file as it is.
            return ReferenceEquals(current, document) ? null : current;
        }, cancellationToken);

    public async Task<DiagnosticSecretSnapshot> GetDiagnosticSecretsAsync(CancellationToken cancellationToken = default)
    {
        // The gate is taken directly because this path reads raw bytes itself instead of going
        // through ReadCoreAsync.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var read = await DiagnosticPinnedTextFile.ReadAsync(
                paths.RootDirectory, paths.OffsiteBackupSecretsPath, 65536, false,
                cancellationToken).ConfigureAwait(false);
            // No file content means nothing to redact, and that result is still reported as
            // complete.
            if (read is null)
            {
                return DiagnosticSecretSnapshot.CompleteEmpty;
            }

            try
            {
                // A JSON literal null deserialises to null and is reported as invalid data.
                var document = JsonSerializer.Deserialize<OffsiteBackupEncryptedSecretDocument>(
                    read.Bytes, PeldedexJson.Options)
                    ?? throw new InvalidDataException("The protected offsite backup document is invalid.");
                // This applies the same limits as normal reads, so a malformed document fails here
                // and does not yield a partial secret list.
                Validate(document);
                var secrets = new List<string>();
                if (document.B2KeyIdCiphertext is not null) secrets.Add(protector.Unprotect(document.B2KeyIdCiphertext, KeyIdPurpose));
                if (document.B2ApplicationKeyCiphertext is not null) secrets.Add(protector.Unprotect(document.B2ApplicationKeyCiphertext, KeyPurpose));
                if (document.S3AccessKeyIdCiphertext is not null) secrets.Add(protector.Unprotect(document.S3AccessKeyIdCiphertext, S3KeyIdPurpose));
                if (document.S3SecretAccessKeyCiphertext is not null) secrets.Add(protector.Unprotect(document.S3SecretAccessKeyCiphertext, S3SecretPurpose));
                if (document.PassphraseCiphertext is not null) secrets.Add(protector.Unprotect(document.PassphraseCiphertext, PassphrasePurpose));
                // The data encryption keys decrypt every stored object, so their values belong in
                // the redaction set alongside the passphrase.
                foreach (var key in new[] { document.EncryptionKeyCiphertext }
                    .Concat(document.PreviousEncryptionKeyCiphertexts ?? []))
                {
                    // The keys are added as their unprotected base64 text, which is the form
                    // ProtectKey stores, not as decoded bytes.
                    if (key is not null) secrets.Add(protector.Unprotect(key, EncryptionKeyPurpose));
                }

                // Empty strings are left out of the redaction set.
                var values = secrets.Where(value => value.Length > 0).ToArray();
                return new DiagnosticSecretSnapshot(values, true, null);
            }
            finally
            {
                // The raw file bytes are wiped whether parsing succeeds or throws.
                CryptographicOperations.ZeroMemory(read.Bytes);
            }
        }
        catch (Exception exception) when (exception is CryptographicException or InvalidDataException or IOException or UnauthorizedAccessException or JsonException or FormatException)
        {
            return new DiagnosticSecretSnapshot([], false, DiagnosticPreparationFailure.From(Source, exception));
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// The key is base64-encoded first because the protector works on strings; UnprotectKey
    /// reverses these steps.
    /// </summary>
    private string ProtectKey(byte[] key) => protector.Protect(Convert.ToBase64String(key), EncryptionKeyPurpose);

    private byte[] UnprotectKey(string ciphertext)
    {
        var key = Convert.FromBase64String(protector.Unprotect(ciphertext, EncryptionKeyPurpose));
        // Any decoded length other than 32 bytes is rejected, including a string that decodes to
        // an empty array.
        if (key.Length != 32)
        {
            throw new InvalidDataException("The protected offsite encryption key is invalid.");
        }

        return key;
    }

    /// <summary>
    /// The plaintext key lives only long enough to compute its id, and is zeroed even if KeyId
    /// throws.
    /// </summary>
    private string KeyIdOf(string ciphertext)
    {
        var key = UnprotectKey(ciphertext);
        try
        {
            return OffsiteBackupEnvelope.KeyId(key);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
        }
    }

    private async Task<OffsiteBackupEncryptedSecretDocument> ReadAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReadCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// The callback runs under the gate against the freshly read document. A null result means
    /// nothing is written.
    /// </summary>
    private async Task MutateAsync(
        Func<OffsiteBackupEncryptedSecretDocument, OffsiteBackupEncryptedSecretDocument?> mutation,
        CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadCoreAsync(cancellationToken).ConfigureAwait(false);
            var updated = mutation(document);
            if (updated is null)
            {
                return;
            }

            // Validating before writing means a document that Validate would reject is never
            // persisted, so later reads can still load the file.
            Validate(updated);
            // The path is checked again right before the write, as ReadCoreAsync does before
            // reading.
            OwnedArtifactRetention.EnsurePlainPath(paths.RootDirectory, paths.OffsiteBackupSecretsPath);
            await json.WriteAsync(paths.OffsiteBackupSecretsPath, updated, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<OffsiteBackupEncryptedSecretDocument> ReadCoreAsync(CancellationToken cancellationToken)
    {
        OwnedArtifactRetention.EnsurePlainPath(paths.RootDirectory, paths.OffsiteBackupSecretsPath);
        var document = await json.ReadAsync<OffsiteBackupEncryptedSecretDocument>(
            paths.OffsiteBackupSecretsPath, cancellationToken).ConfigureAwait(false) ?? new();
        Validate(document);
        return document;
    }

    private static void Validate(OffsiteBackupEncryptedSecretDocument document)
    {
        var previous = document.PreviousEncryptionKeyCiphertexts ?? [];
        // Each stored ciphertext may be at most 8 KiB.
        const int MaximumCiphertextLength = 8 * 1024;
        // Fields may be null, meaning not configured. A present value that is empty or
        // whitespace-only makes the whole document invalid, as does any schema version other than
        // 1 or more than 16 older keys.
        if (document.SchemaVersion != 1 ||
            previous.Count > MaximumPreviousKeys ||
            new[] {
                document.B2KeyIdCiphertext,
                document.B2ApplicationKeyCiphertext,
                document.S3AccessKeyIdCiphertext,
                document.S3SecretAccessKeyCiphertext,
                document.PassphraseCiphertext,
                document.EncryptionKeyCiphertext
            }.Concat(previous).Any(value =>
                value is { Length: > MaximumCiphertextLength } ||
                (value is { Length: 0 } || value is not null && string.IsNullOrWhiteSpace(value))))
        {
            throw new InvalidDataException("The protected offsite backup credentials are invalid.");
        }
    }
}
