/*
 * Stores the router password encrypted inside a JSON document on disk, using the protector with a
 * fixed purpose. Every read and write takes one semaphore. Because of that, a read-modify-write in
 * MutateAsync cannot interleave with another call on the same instance. ReadCoreAsync is the
 * unlocked core that both locked paths share; it turns a missing result into a default document
 * and rejects any schema other than version 1.
 */
using Peldedex.Core.Diagnostics;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Service;

internal sealed partial class ManagedPortsSecretStore : IDiagnosticSecretProvider
{
    /// <summary>
    /// Passed to both Protect and Unprotect, so storing and reading the password use the same
    /// purpose.
    /// </summary>
    private const string PasswordPurpose = "managed-ports-router-password";

    private readonly PeldedexPaths paths;
    private readonly IRemotePortalSecretProtector protector;
    private readonly AtomicJsonStore json = new();
    /// <summary>
    /// A single-slot semaphore that is not reentrant, which is why the locked methods call
    /// ReadCoreAsync instead of each other.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public ManagedPortsSecretStore(PeldedexPaths paths, IRemotePortalSecretProtector protector)
    {
        this.paths = paths;
        this.protector = protector;
    }

    public DiagnosticSource Source => DiagnosticSource.ManagedPorts;

    public async Task<bool> HasPasswordAsync(CancellationToken cancellationToken = default)
    {
        var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
        // Whitespace-only ciphertext counts as no password, the same test GetPasswordAsync uses.
        return !string.IsNullOrWhiteSpace(document.RouterPasswordCiphertext);
    }

    public async Task<string?> GetPasswordAsync(CancellationToken cancellationToken = default)
    {
        var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
        // Decryption runs after the gate has been released, and any exception from Unprotect
        // reaches the caller.
        return string.IsNullOrWhiteSpace(document.RouterPasswordCiphertext)
            ? null
            : protector.Unprotect(document.RouterPasswordCiphertext!, PasswordPurpose);
    }

    public Task SetPasswordAsync(string password, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(password);
        // Whitespace-only input was already rejected above. This check also bounds the length at
        // 256 characters and refuses control characters.
        if (password.Length > 256 || password.Any(char.IsControl))
        {
            throw new ArgumentException("The DD-WRT router password is invalid.", nameof(password));
        }

        // Encryption runs inside the mutation, under the lock, and leaves the document's other
        // fields as read.
        return MutateAsync(document => document with
        {
            RouterPasswordCiphertext = protector.Protect(password, PasswordPurpose)
        }, cancellationToken);
    }

    public Task ClearPasswordAsync(CancellationToken cancellationToken = default) =>
        MutateAsync(document => document with { RouterPasswordCiphertext = null }, cancellationToken);

    private async Task<ManagedPortsEncryptedSecretDocument> ReadAsync(CancellationToken cancellationToken)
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

    private async Task MutateAsync(
        Func<ManagedPortsEncryptedSecretDocument, ManagedPortsEncryptedSecretDocument> mutation,
        CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Reading and writing under one lock keeps concurrent Set and Clear calls from losing
            // each other's change.
            var next = mutation(await ReadCoreAsync(cancellationToken).ConfigureAwait(false));
            await json.WriteAsync(paths.ManagedPortsSecretsPath, next, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<ManagedPortsEncryptedSecretDocument> ReadCoreAsync(CancellationToken cancellationToken)
    {
        var document = await json
            .ReadAsync<ManagedPortsEncryptedSecretDocument>(paths.ManagedPortsSecretsPath, cancellationToken)
            .ConfigureAwait(false) ?? new();
        // This throw reaches reads and mutations alike, so MutateAsync never overwrites a document
        // with an unknown schema.
        if (document.SchemaVersion != 1)
        {
            throw new InvalidDataException("The protected Managed Ports credentials use an unsupported schema.");
        }

        return document;
    }
}
