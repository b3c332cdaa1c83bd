using Peldedex.Core;
using System.Security.Cryptography;
using System.Text;

using Peldedex.Service.Diagnostics;

namespace Peldedex.Service;

internal interface IDiagnosticSecretProvider
{
    Task<DiagnosticSecretSnapshot> GetDiagnosticSecretsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Default member: implementers that do not override it report an Unknown source.
    /// </summary>
    DiagnosticSource Source => DiagnosticSource.Unknown;
}

/// <summary>
/// Service-owned privileged cleanup for credentials rooted by a remote Start
/// profile ID.
/// </summary>
internal interface IRemoteStartPasswordCleaner : IDiagnosticSecretProvider
{
    Task ClearRemoteStartPasswordAsync(
        Guid profileId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Captures only the exact value that the privileged service itself stored
    /// for this profile. This never reads an arbitrary caller path.
    /// </summary>
    Task<RemoteStartPasswordReceipt> CaptureRemoteStartPasswordAsync(
        Guid profileId,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(RemoteStartPasswordReceipt.Empty);

    /// <summary>
    /// Removes exactly the captured value and refuses if a concurrent refresh
    /// has changed it.
    /// </summary>
    Task ClearRemoteStartPasswordForRemovalAsync(
        Guid profileId,
        RemoteStartPasswordReceipt expected,
        CancellationToken cancellationToken = default) =>
        ClearRemoteStartPasswordAsync(profileId, cancellationToken);

    /// <summary>
    /// Compensates a failed removal transaction, restoring only a receipt the
    /// same service boundary had produced for the same profile.
    /// </summary>
    Task RestoreRemoteStartPasswordAsync(
        Guid profileId,
        RemoteStartPasswordReceipt receipt,
        CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    /// <summary>
    /// Explicit default implementation: a cleaner that does not override it reports a complete,
    /// empty set of diagnostic secrets.
    /// </summary>
    Task<DiagnosticSecretSnapshot> IDiagnosticSecretProvider.GetDiagnosticSecretsAsync(
        CancellationToken cancellationToken) =>
        Task.FromResult(DiagnosticSecretSnapshot.CompleteEmpty);
}

/// <summary>
/// Service-produced protection envelope for one remote profile's managed
/// password rollback state.
/// </summary>
internal sealed record RemoteStartPasswordReceipt(
    bool Exists,
    string? ProtectedValue)
{
    public static RemoteStartPasswordReceipt Empty { get; } =
        new(false, null);
}

/// <summary>
/// Service-only receipt for the managed portal API key.
/// </summary>
internal sealed record RemotePortalApiKeyReceipt(
    bool Exists,
    string? ProtectedValue)
{
    public static RemotePortalApiKeyReceipt Empty { get; } =
        new(false, null);
}

internal sealed record DiagnosticSecretSnapshot(
    IReadOnlyList<string> Values,
    bool IsComplete,
    DiagnosticPreparationFailure? Failure = null)
{
    public static DiagnosticSecretSnapshot CompleteEmpty { get; } =
        new([], true);
}

/// <summary>
/// Windows-only DPAPI protector. Current-user scope prevents a file copied to
/// another Windows account or machine from decrypting.
/// </summary>
internal sealed class WindowsCurrentUserRemotePortalSecretProtector :
    IRemotePortalSecretProtector
{
    /// <summary>
    /// Bounds the input before Base64 decoding and DPAPI, so an oversized stored value is rejected
    /// early.
    /// </summary>
    private const int MaximumCiphertextCharacters = 8 * 1024;

    public string Protect(string plaintext, string purpose)
    {
        // Empty or whitespace secrets are rejected, so a stored ciphertext always holds real
        // content.
        ArgumentException.ThrowIfNullOrWhiteSpace(plaintext);
        var bytes = Encoding.UTF8.GetBytes(plaintext);
        try
        {
            return Convert.ToBase64String(ProtectedData.Protect(
                bytes,
                Entropy(purpose),
                DataProtectionScope.CurrentUser));
        }
        finally
        {
            // Clears the plaintext UTF-8 copy even when Protect throws; the caller's string itself
            // cannot be cleared.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public string Unprotect(string ciphertext, string purpose)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ciphertext);
        if (ciphertext.Length > MaximumCiphertextCharacters)
        {
            throw new CryptographicException(
                "The protected remote portal secret is too large.");
        }

        byte[] encrypted;
        try
        {
            encrypted = Convert.FromBase64String(ciphertext);
        }
        catch (FormatException exception)
        {
            // Base64 errors are rethrown as CryptographicException so callers catch one exception
            // type for any unreadable secret.
            throw new CryptographicException(
                "The protected remote portal secret is invalid.",
                exception);
        }

        // DPAPI fails here if the data came from another user or machine or was protected with a
        // different purpose.
        var bytes = ProtectedData.Unprotect(
            encrypted,
            Entropy(purpose),
            DataProtectionScope.CurrentUser);
        try
        {
            return Encoding.UTF8.GetString(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// The purpose, prefixed with a fixed versioned label, becomes the entropy, so a value
    /// protected for one purpose cannot be unprotected under another; changing the label makes
    /// older ciphertexts unreadable.
    /// </summary>
    private static byte[] Entropy(string purpose) => SHA256.HashData(
        Encoding.UTF8.GetBytes("Peldedex.RemotePortal.v1\n" + purpose));
}
