/*
 * Keeps Remote Portal credentials, one API key plus one start password per profile, as protected
 * ciphertext in a single JSON file, and offers read, set, clear, capture and restore operations
 * over it. All file access goes through one semaphore: reads use ReadAsync, and writes use
 * MutateAsync, which reads the current document, applies a transformation, validates the result
 * and writes the whole document back. Capture and restore methods move raw ciphertext without
 * unprotecting it, so a caller can hold a value across a removal and put it back.
 * GetDiagnosticSecretsAsync decrypts every stored credential to give plaintexts to diagnostics.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.RemotePortal;
using Peldedex.Core.Serialization;
using Peldedex.Service.Diagnostics;
using Peldedex.Service.RemotePortal;

namespace Peldedex.Service;

internal sealed class RemotePortalSecretStore(
    PeldedexPaths paths,
    IRemotePortalSecretProtector protector)
    : IRemoteStartPasswordCleaner, IDiagnosticSecretProvider
{
    /// <summary>
    /// The API key and each profile's password are protected under distinct purpose strings;
    /// passwords get theirs from PasswordPurpose.
    /// </summary>
    private const string ApiKeyPurpose = "portal-api-key";
    /// <summary>
    /// Upper bound on the secrets file size. ReadCoreAsync checks it before parsing, and the
    /// diagnostic read passes it as its read limit.
    /// </summary>
    internal const int MaximumSecretFileBytes = 128 * 1024;
    /// <summary>
    /// Upper bound on any single stored ciphertext, enforced by ValidateDocument and by both
    /// restore methods.
    /// </summary>
    internal const int MaximumCiphertextCharacters = 8192;
    private readonly AtomicJsonStore _json = new();
    /// <summary>
    /// Single-count semaphore that serializes reads, mutations and the diagnostic read within this
    /// instance. ReadCoreAsync does not take it, so it must only run while the gate is held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DiagnosticSource Source => DiagnosticSource.RemotePortal;

    public async Task<bool> HasApiKeyAsync(CancellationToken cancellationToken = default)
    {
        var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
        // A whitespace-only ciphertext counts as absent, matching GetApiKeyAsync.
        return !string.IsNullOrWhiteSpace(document.ApiKeyCiphertext);
    }

    public async Task<string?> GetApiKeyAsync(CancellationToken cancellationToken = default)
    {
        // Only the file read is serialized; the protector call below runs after the gate has been
        // released.
        var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(document.ApiKeyCiphertext)
            ? null
            : protector.Unprotect(document.ApiKeyCiphertext, ApiKeyPurpose);
    }

    public Task SetApiKeyAsync(string value, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The key must be 16 to 512 characters with no control characters. A 15-character key
        // throws before anything is read or written.
        if (value.Length is < 16 or > 512 || value.Any(char.IsControl))
            throw new ArgumentException("The Remote Portal API key is invalid.", nameof(value));
        // Protection runs inside the mutation, so it happens while the gate is held and against
        // the freshly read document.
        return MutateAsync(
            document => document with
            {
                ApiKeyCiphertext = protector.Protect(value, ApiKeyPurpose)
            },
            cancellationToken);
    }

    /// <summary>
    /// Null passes IsBoundedCiphertext, so clearing succeeds even when no key was stored, and the
    /// file is still rewritten.
    /// </summary>
    public Task ClearApiKeyAsync(CancellationToken cancellationToken = default) =>
        MutateAsync(document => document with { ApiKeyCiphertext = null }, cancellationToken);

    public async Task<RemotePortalApiKeyReceipt> CaptureApiKeyAsync(
        CancellationToken cancellationToken = default)
    {
        // Returns the ciphertext exactly as stored, without unprotecting it, so it can later be
        // passed to RestoreApiKeyAsync.
        var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(document.ApiKeyCiphertext)
            ? RemotePortalApiKeyReceipt.Empty
            : new RemotePortalApiKeyReceipt(true, document.ApiKeyCiphertext);
    }

    public Task RestoreApiKeyAsync(
        RemotePortalApiKeyReceipt receipt,
        CancellationToken cancellationToken = default) =>
        MutateAsync(document =>
        {
            // A receipt claiming a key must carry non-blank ciphertext of at most
            // MaximumCiphertextCharacters. A receipt with Exists false skips this check and clears
            // the key.
            if (receipt.Exists &&
                (string.IsNullOrWhiteSpace(receipt.ProtectedValue) ||
                 receipt.ProtectedValue.Length > MaximumCiphertextCharacters))
            {
                throw new InvalidDataException(
                    "The protected Remote Portal API-key recovery receipt is invalid.");
            }
            // Unlike the password restore, this overwrites whatever key is currently stored
            // without comparing.
            return document with
            {
                ApiKeyCiphertext = receipt.Exists ? receipt.ProtectedValue : null
            };
        }, cancellationToken);

    public async Task<bool> HasRemoteStartPasswordAsync(
        Guid profileId,
        CancellationToken cancellationToken = default)
    {
        var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
        // Checks presence only; the stored ciphertext is not unprotected here.
        return document.RemoteStartPasswordCiphertexts.ContainsKey(profileId);
    }

    public async Task<string?> GetRemoteStartPasswordAsync(
        Guid profileId,
        CancellationToken cancellationToken = default)
    {
        var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
        // The purpose embeds the profile id, so each ciphertext is unprotected under its own
        // profile's purpose.
        return document.RemoteStartPasswordCiphertexts.TryGetValue(profileId, out var value)
            ? protector.Unprotect(value, PasswordPurpose(profileId))
            : null;
    }

    public Task SetRemoteStartPasswordAsync(
        Guid profileId,
        string password,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(password);
        // An empty profile id is rejected here because ValidateDocument would reject a Guid.Empty
        // key anyway. Passwords must be 1 to 28 characters with no control characters.
        if (profileId == Guid.Empty || password.Length is < 1 or > 28 ||
            password.Any(char.IsControl))
            throw new ArgumentException(
                "The Core Keeper Remote Portal password is invalid.",
                nameof(password));
        return MutateAsync(
            document =>
            {
                // Copies the dictionary so the document just read is not changed in place. The
                // indexer adds or replaces this profile's entry, and a 65th profile fails
                // ValidateDocument before anything is written.
                var values = new Dictionary<Guid, string>(document.RemoteStartPasswordCiphertexts)
                {
                    [profileId] = protector.Protect(password, PasswordPurpose(profileId))
                };
                return document with { RemoteStartPasswordCiphertexts = values };
            },
            cancellationToken);
    }

    public Task ClearRemoteStartPasswordAsync(
        Guid profileId,
        CancellationToken cancellationToken = default) =>
        MutateAsync(document =>
        {
            var values = new Dictionary<Guid, string>(document.RemoteStartPasswordCiphertexts);
            // Removing an absent profile is a no-op, but the document is still rewritten.
            values.Remove(profileId);
            return document with { RemoteStartPasswordCiphertexts = values };
        }, cancellationToken);

    public async Task<RemoteStartPasswordReceipt> CaptureRemoteStartPasswordAsync(
        Guid profileId,
        CancellationToken cancellationToken = default)
    {
        var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
        // Returns the stored ciphertext untouched, for later use by
        // ClearRemoteStartPasswordForRemovalAsync or RestoreRemoteStartPasswordAsync.
        return document.RemoteStartPasswordCiphertexts.TryGetValue(
            profileId,
            out var protectedValue)
            ? new RemoteStartPasswordReceipt(true, protectedValue)
            : RemoteStartPasswordReceipt.Empty;
    }

    public Task ClearRemoteStartPasswordForRemovalAsync(
        Guid profileId,
        RemoteStartPasswordReceipt expected,
        CancellationToken cancellationToken = default) =>
        MutateAsync(document =>
        {
            var exists = document.RemoteStartPasswordCiphertexts.TryGetValue(
                profileId,
                out var current);
            // Compare-and-clear: presence and ordinal ciphertext must still match the receipt. For
            // example, a receipt captured as Empty while an entry now exists throws IOException,
            // and nothing is written.
            if (exists != expected.Exists ||
                (exists && !string.Equals(current, expected.ProtectedValue, StringComparison.Ordinal)))
            {
                throw new IOException(
                    "The protected Remote Portal start password changed while the game was being removed.");
            }
            var values = new Dictionary<Guid, string>(document.RemoteStartPasswordCiphertexts);
            values.Remove(profileId);
            return document with { RemoteStartPasswordCiphertexts = values };
        }, cancellationToken);

    public Task RestoreRemoteStartPasswordAsync(
        Guid profileId,
        RemoteStartPasswordReceipt receipt,
        CancellationToken cancellationToken = default) =>
        MutateAsync(document =>
        {
            // An absent receipt returns the document unchanged, though MutateAsync still rewrites
            // it.
            if (!receipt.Exists) return document;
            if (string.IsNullOrWhiteSpace(receipt.ProtectedValue) ||
                receipt.ProtectedValue.Length > MaximumCiphertextCharacters)
            {
                throw new InvalidDataException(
                    "The protected Remote Portal start-password recovery receipt is invalid.");
            }
            var values = new Dictionary<Guid, string>(document.RemoteStartPasswordCiphertexts);
            // An identical existing entry makes a repeated restore a no-op. A different entry
            // throws rather than being overwritten.
            if (values.TryGetValue(profileId, out var current))
            {
                if (!string.Equals(
                        current,
                        receipt.ProtectedValue,
                        StringComparison.Ordinal))
                {
                    throw new IOException(
                        "A different protected Remote Portal start password already exists during removal recovery.");
                }
                return document;
            }
            values[profileId] = receipt.ProtectedValue;
            return document with { RemoteStartPasswordCiphertexts = values };
        }, cancellationToken);

    public async Task<DiagnosticSecretSnapshot> GetDiagnosticSecretsAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Reads the raw bytes through DiagnosticPinnedTextFile instead of the JSON store,
            // bounded by MaximumSecretFileBytes.
            var file = await DiagnosticPinnedTextFile.ReadAsync(
                paths.RootDirectory,
                paths.RemotePortalSecretsPath,
                MaximumSecretFileBytes,
                tail: false,
                cancellationToken).ConfigureAwait(false);
            // A missing file yields a complete, empty snapshot.
            if (file is null)
                return DiagnosticSecretSnapshot.CompleteEmpty;
            try
            {
                var document = JsonSerializer.Deserialize<RemotePortalEncryptedSecretDocument>(
                    file.Bytes,
                    PeldedexJson.Options)
                    ?? throw new InvalidDataException(
                        "The protected Remote Portal document is invalid.");
                // Applies the same schema and shape checks as ReadCoreAsync, then also rejects
                // whitespace-only ciphertexts, which ValidateDocument alone lets through.
                if (document.SchemaVersion != 1)
                    throw new InvalidDataException(
                        "The protected Remote Portal document is invalid.");
                ValidateDocument(document);
                if ((document.ApiKeyCiphertext is not null &&
                    string.IsNullOrWhiteSpace(document.ApiKeyCiphertext)) ||
                    document.RemoteStartPasswordCiphertexts.Values.Any(
                        string.IsNullOrWhiteSpace))
                    throw new InvalidDataException(
                        "The protected Remote Portal credential is invalid.");
                var values = new List<string>(
                    1 + document.RemoteStartPasswordCiphertexts.Count);
                // Each unprotect failure is caught separately, so the remaining credentials are
                // still collected. Only the last failure is kept, and any failure marks the
                // snapshot incomplete.
                DiagnosticPreparationFailure? failure = null;
                try
                {
                    if (document.ApiKeyCiphertext is not null)
                        Add(
                            protector.Unprotect(
                                document.ApiKeyCiphertext,
                                ApiKeyPurpose),
                            values);
                }
                catch (CryptographicException exception)
                {
                    failure = DiagnosticPreparationFailure.From(
                        DiagnosticSource.RemotePortal,
                        exception);
                }
                foreach (var (profileId, ciphertext) in document.RemoteStartPasswordCiphertexts)
                {
                    try
                    {
                        Add(
                            protector.Unprotect(
                                ciphertext,
                                PasswordPurpose(profileId)),
                            values);
                    }
                    catch (CryptographicException exception)
                    {
                        failure = DiagnosticPreparationFailure.From(
                            DiagnosticSource.RemotePortal,
                            exception);
                    }
                }
                // Duplicates collapse ordinally, so two profiles sharing a password yield one
                // entry.
                return new DiagnosticSecretSnapshot(
                    values.Where(value => value.Length > 0)
                        .Distinct(StringComparer.Ordinal)
                        .ToArray(),
                    failure is null,
                    failure);
            }
            finally
            {
                // Zeroes the raw file bytes after parsing and decryption, whether they succeeded
                // or threw.
                CryptographicOperations.ZeroMemory(file.Bytes);
            }
        }
        catch (Exception exception) when (
            exception is CryptographicException or InvalidDataException or IOException or
                UnauthorizedAccessException or JsonException or FormatException)
        {
            // The listed exception types, including InvalidDataException from Add or validation,
            // produce an empty, incomplete snapshot; any other exception propagates. In every case
            // the gate is released.
            return new DiagnosticSecretSnapshot(
                [],
                IsComplete: false,
                DiagnosticPreparationFailure.From(
                    DiagnosticSource.RemotePortal,
                    exception));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// If the mutation throws or its result fails validation, for example over 64 passwords or an
    /// oversized ciphertext, the method throws before writing and the file stays unchanged.
    /// </summary>
    private async Task MutateAsync(
        Func<RemotePortalEncryptedSecretDocument, RemotePortalEncryptedSecretDocument> mutation,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Calls ReadCoreAsync directly because the gate is already held; ReadAsync would wait
            // forever on the single-count semaphore.
            var updated = mutation(await ReadCoreAsync(cancellationToken)
                .ConfigureAwait(false));
            ValidateDocument(updated);
            await _json.WriteAsync(
                    paths.RemotePortalSecretsPath,
                    updated,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<RemotePortalEncryptedSecretDocument> ReadAsync(
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReadCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<RemotePortalEncryptedSecretDocument> ReadCoreAsync(
        CancellationToken cancellationToken)
    {
        var file = new FileInfo(paths.RemotePortalSecretsPath);
        // The size is checked before parsing, so an oversized file is rejected without being
        // loaded.
        if (file.Exists && file.Length > MaximumSecretFileBytes)
            throw new InvalidDataException(
                "The protected remote portal secret store is too large.");
        // A null read result falls back to a freshly constructed document, which must then pass
        // the same schema and shape checks.
        var document = await _json.ReadAsync<RemotePortalEncryptedSecretDocument>(
                paths.RemotePortalSecretsPath,
                cancellationToken)
                .ConfigureAwait(false)
            ?? new RemotePortalEncryptedSecretDocument();
        if (document.SchemaVersion != 1)
            throw new InvalidDataException(
                "The protected remote portal secret store is invalid or unsupported.");
        ValidateDocument(document);
        return document;
    }

    private static void ValidateDocument(RemotePortalEncryptedSecretDocument document)
    {
        // Rejects a null dictionary, more than 64 passwords, a Guid.Empty key, or any ciphertext
        // that is empty or longer than MaximumCiphertextCharacters. A null API key is allowed.
        if (document.RemoteStartPasswordCiphertexts is null ||
            document.RemoteStartPasswordCiphertexts.Count > 64 ||
            !IsBoundedCiphertext(document.ApiKeyCiphertext) ||
            document.RemoteStartPasswordCiphertexts.Any(pair =>
                pair.Key == Guid.Empty ||
                pair.Value is not { Length: > 0 and <= MaximumCiphertextCharacters }))
        {
            throw new InvalidDataException(
                "The protected remote portal secret store is invalid or unsupported.");
        }
    }

    private static bool IsBoundedCiphertext(string? value) =>
        value is null or { Length: > 0 and <= MaximumCiphertextCharacters };

    /// <summary>
    /// Produces the prefix followed by the hyphenated 36-character form of the id, so each profile
    /// has its own purpose.
    /// </summary>
    private static string PasswordPurpose(Guid profileId) =>
        $"remote-start-password:{profileId:D}";

    private static void Add(string? value, List<string> values)
    {
        // A plaintext must be non-empty, at most 32768 characters, and free of control characters.
        // The InvalidDataException thrown here is not caught per credential, so it fails the whole
        // snapshot.
        if (string.IsNullOrEmpty(value) || value.Length > 32 * 1024 || value.Any(char.IsControl))
            throw new InvalidDataException(
                "The protected Remote Portal credential is invalid.");
        values.Add(value);
    }
}
