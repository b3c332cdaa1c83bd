/*
 * Keeps the email settings and SMTP password in one file encrypted with Windows DPAPI in
 * current-user scope plus a fixed entropy value. GetAsync and SaveAsync both hold the single-slot
 * _gate while ReadUnderLockAsync touches the file, so a save's read-merge-write never interleaves
 * with another read or save. Plaintext JSON buffers are zeroed after use. The same values are
 * offered to diagnostics as a list of exact strings.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Peldedex.Core.Notifications;
using Peldedex.Core.Persistence;
using Peldedex.Core.Serialization;
using Peldedex.Core.Paths;
using Peldedex.Service.Diagnostics;
using Peldedex.Service.RemotePortal;

namespace Peldedex.Service.Notifications;


/// <summary>
/// Stores the email settings and SMTP password under Windows cryptographic protection bound to the running Peldedex
/// service account.
/// </summary>
internal sealed class EmailSecretStore : IDiagnosticSecretProvider
{
    /// <summary>
    /// 64 KiB cap, checked against the file length before anything is parsed.
    /// </summary>
    private const int MaximumFileBytes = 64 * 1024;

    // Fixed, non-secret entropy. The record is also machine-and-account bound by DPAPI itself.
    private static readonly byte[] Entropy = SHA256.HashData(Encoding.UTF8.GetBytes("Peldedex.Email.v1\nsmtp"));

    private PeldedexPaths paths;
    private readonly AtomicJsonStore _json = new();
    /// <summary>
    /// Async lock with one slot; ReadUnderLockAsync assumes the caller already holds it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public EmailSecretStore(PeldedexPaths paths)
    {
        this.paths = paths;
    }

    public DiagnosticSource Source => DiagnosticSource.Email;

    public async Task<EmailSecretSettings?> GetAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReadUnderLockAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(SaveEmailSettingsPayload payload, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Clearing and supplying a password together is rejected before validation, locking or
        // disk access.
        if (payload.ClearPassword && payload.Password is not null)
        {
            throw new InvalidDataException("A mail server password cannot be replaced and cleared in one request.");
        }

        var settings = EmailSettingsValidator.NormalizeAndValidate(payload.Settings);
        // Password handling rule is applied before touching SMTP or disk.
        EmailSettingsValidator.ValidatePassword(payload.Password);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var existing = await ReadUnderLockAsync(cancellationToken).ConfigureAwait(false);
            // The stored password carries over only while host (case-insensitive), port, security
            // and username (exact case) are unchanged; From address and recipients do not count.
            var sameServer = existing is not null
                && string.Equals(existing.Settings.Host, settings.Host, StringComparison.OrdinalIgnoreCase)
                && existing.Settings.Port == settings.Port
                && existing.Settings.Security == settings.Security
                && string.Equals(existing.Settings.Username, settings.Username, StringComparison.Ordinal);

            // Clear wins, then a supplied password, then the kept one. For example, changing port
            // 587 to 465 without a password stores null, so it must be entered again.
            string? password = payload.ClearPassword
                ? null
                : payload.Password ?? (sameServer ? existing!.Password : null);

            var clear = JsonSerializer.SerializeToUtf8Bytes(
                new EmailSecretSettings(settings, password),
                PeldedexJson.Options);
            try
            {
                // CurrentUser scope ties the ciphertext to this account; another account reading
                // the file gets a CryptographicException.
                var protectedBytes = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
                var document = new EmailEncryptedDocument
                {
                    Protected = Convert.ToBase64String(protectedBytes),
                };
                await _json.WriteAsync(paths.EmailSecretsPath, document, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Zeroed whether or not protection or the write succeeded, because this buffer
                // holds the password as plain JSON.
                CryptographicOperations.ZeroMemory(clear);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<DiagnosticSecretSnapshot> GetDiagnosticSecretsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Collects host, From address, username, password and recipients for diagnostics,
            // dropping empty strings. Nothing stored gives a complete empty snapshot; read
            // failures give an incomplete one carrying the failure instead of throwing.
            var stored = await GetAsync(cancellationToken).ConfigureAwait(false);
            if (stored is null)
            {
                return DiagnosticSecretSnapshot.CompleteEmpty;
            }

            var exact = new List<string>
            {
                stored.Settings.Host,
                stored.Settings.FromAddress,
            };
            if (!string.IsNullOrEmpty(stored.Settings.Username))
            {
                exact.Add(stored.Settings.Username);
            }
            if (!string.IsNullOrEmpty(stored.Password))
            {
                exact.Add(stored.Password);
            }
            exact.AddRange(stored.Settings.Recipients);
            return new DiagnosticSecretSnapshot(exact.Where(item => item.Length > 0).ToArray(), true, null);
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidDataException or IOException or
                                   UnauthorizedAccessException or JsonException or FormatException)
        {
            return new DiagnosticSecretSnapshot(Array.Empty<string>(), false, DiagnosticPreparationFailure.From(Source, ex));
        }
    }

    private async Task<EmailSecretSettings?> ReadUnderLockAsync(CancellationToken cancellationToken)
    {
        // Bounded pre-read before the atomic JSON parser allocates.
        var info = new FileInfo(paths.EmailSecretsPath);
        // A missing file means not configured, not an error.
        if (!info.Exists)
        {
            return null;
        }
        if (info.Length > MaximumFileBytes)
        {
            throw new InvalidDataException("The protected email settings are too large.");
        }

        var document = await _json.ReadAsync<EmailEncryptedDocument>(paths.EmailSecretsPath, cancellationToken)
            .ConfigureAwait(false);
        if (document is null)
        {
            return null;
        }
        // Only the current schema version is accepted, and a record without ciphertext is
        // rejected.
        if (document.SchemaVersion != EmailEncryptedDocument.CurrentSchemaVersion
            || string.IsNullOrEmpty(document.Protected))
        {
            throw new InvalidDataException("The protected email settings are invalid.");
        }

        // Bad base64 throws FormatException and data protected under another account throws
        // CryptographicException; callers filter both.
        var protectedBytes = Convert.FromBase64String(document.Protected);
        var clear = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);

        try
        {
            var value = JsonSerializer.Deserialize<EmailSecretSettings>(clear, PeldedexJson.Options)
                ?? throw new InvalidDataException("The protected email settings are invalid.");
            // Settings are normalized and validated again on every read, so a file whose values
            // fail validation surfaces as InvalidDataException.
            return value with { Settings = EmailSettingsValidator.NormalizeAndValidate(value.Settings) };
        }
        catch (ArgumentException ex)
        {
            throw new InvalidDataException("The protected email settings are invalid.", ex);
        }
        finally
        {
            // Zeroed on success and on every failure path.
            CryptographicOperations.ZeroMemory(clear);
        }
    }
}
