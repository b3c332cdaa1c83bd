using System.Security.Cryptography;
using System.Text;
using Peldedex.Service.Diagnostics;

namespace Peldedex.Service.RemotePortal;

/// <summary>Supplies active Peldedex credentials whose current values must be redacted.</summary>
internal interface IDiagnosticSecretProvider
{
    /// <summary>Identifies the sensitive value's owning subsystem.</summary>
    DiagnosticSource Source => DiagnosticSource.Unknown;

    /// <summary>
    ///     Returns current diagnostic-only secret values. Implementations must not return
    ///     encrypted persistence records as substitutes for unavailable plaintext.
    /// </summary>
    Task<DiagnosticSecretSnapshot> GetDiagnosticSecretsAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Adds compatibility seams for code which still supplies only a redaction list while allowing
/// source-scoped providers to make completeness an explicit part of their binary contract.
/// </summary>
internal interface IRemoteStartPasswordCleaner : IDiagnosticSecretProvider
{
    Task ClearRemoteStartPasswordAsync(Guid profileId, CancellationToken cancellationToken = default);

    /// <summary>
    /// These defaults serve a provider with no local password store: capture reports nothing,
    /// restore does nothing, and removal clears without checking the expected receipt.
    /// </summary>
    Task<RemoteStartPasswordReceipt> CaptureRemoteStartPasswordAsync(Guid profileId, CancellationToken cancellationToken = default)
        => Task.FromResult(RemoteStartPasswordReceipt.Empty);

    Task ClearRemoteStartPasswordForRemovalAsync(Guid profileId, RemoteStartPasswordReceipt expected, CancellationToken cancellationToken = default)
        => ClearRemoteStartPasswordAsync(profileId, cancellationToken);

    Task RestoreRemoteStartPasswordAsync(Guid profileId, RemoteStartPasswordReceipt receipt, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    /// <summary>
    /// Empty is treated as complete only when its concrete implementation was compiled without any
    /// currently restorable local password store.
    /// </summary>
    Task<DiagnosticSecretSnapshot> IDiagnosticSecretProvider.GetDiagnosticSecretsAsync(CancellationToken cancellationToken)
        => Task.FromResult(DiagnosticSecretSnapshot.CompleteEmpty);
}

/// <summary>
/// The protected Start-password value at one UnrealIni write step together with whether it exists.
/// Export steps use a manifest of these exact receipts instead of re-reading current state.
/// </summary>
internal sealed record RemoteStartPasswordReceipt(bool Exists, string? ProtectedValue)
{
    public static RemoteStartPasswordReceipt Empty { get; } = new(false, null);
}

/// <summary>The exact protected Portal API key value before a post-commit cleanup step.</summary>
internal sealed record RemotePortalApiKeyReceipt(bool Exists, string? ProtectedValue)
{
    public static RemotePortalApiKeyReceipt Empty { get; } = new(false, null);
}

/// <summary>Diagnostic secrets together with explicit source completeness.</summary>
internal sealed record DiagnosticSecretSnapshot(
    IReadOnlyList<string> Values,
    bool IsComplete,
    DiagnosticPreparationFailure? Failure = null)
{
    /// <summary>
    /// Empty but complete means nothing needs redacting, unlike a snapshot whose IsComplete is
    /// false.
    /// </summary>
    public static DiagnosticSecretSnapshot CompleteEmpty { get; } = new([], true);
}

/// <summary>Protects a generated per-site secret using the current Windows user profile.</summary>
internal sealed class WindowsCurrentUserRemotePortalSecretProtector : IRemotePortalSecretProtector
{
    /// <summary>
    /// Checked before decoding so oversized input is rejected without allocating; 8,192 Base64
    /// characters decode to at most 6,144 bytes.
    /// </summary>
    private const int MaximumCiphertextCharacters = 8_192;

    public string Protect(string plaintext, string purpose)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(plaintext);
        byte[] plaintextBytes = Encoding.UTF8.GetBytes(plaintext);
        try
        {
            // With CurrentUser scope only the same Windows user can unprotect, so running under
            // another account leaves stored secrets unreadable.
            return Convert.ToBase64String(
                ProtectedData.Protect(plaintextBytes, Entropy(purpose), DataProtectionScope.CurrentUser));
        }
        finally
        {
            // Wipes the UTF-8 copy even when Protect throws.
            CryptographicOperations.ZeroMemory(plaintextBytes);
        }
    }

    public string Unprotect(string ciphertext, string purpose)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ciphertext);
        if (ciphertext.Length > MaximumCiphertextCharacters)
        {
            throw new CryptographicException("The protected remote portal secret is too large.");
        }
        byte[] encrypted;
        try
        {
            encrypted = Convert.FromBase64String(ciphertext);
        }
        catch (FormatException exception)
        {
            // Malformed Base64 is rethrown as CryptographicException, the same type
            // ProtectedData.Unprotect raises for a wrong user, wrong purpose or corrupt data.
            throw new CryptographicException("The protected remote portal secret is invalid.", exception);
        }

        byte[] plaintextBytes = ProtectedData.Unprotect(
            encrypted,
            Entropy(purpose),
            DataProtectionScope.CurrentUser);
        try
        {
            return Encoding.UTF8.GetString(plaintextBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintextBytes);
        }
    }

    /// <summary>
    /// Purpose must match between Protect and Unprotect. Null and an empty purpose give the same
    /// entropy, and changing the prefix makes every stored secret unreadable. Hashing fixes the
    /// entropy at 32 bytes.
    /// </summary>
    private static byte[] Entropy(string purpose)
    {
        return SHA256.HashData(Encoding.UTF8.GetBytes("Peldedex.RemotePortal.v1\n" + purpose));
    }
}
