/*
 * Keeps the router password encrypted in a JSON document at a fixed path, with a single semaphore
 * serializing every read and write in this instance. Reads load the document and decrypt on
 * demand. Writes read the current document, apply a record `with` change and write the result
 * back, all under one hold of the gate. A null read result falls back to a new document, and any
 * schema version other than 1 throws.
 */
using System.Text.Json.Serialization;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Service.Diagnostics;
using Peldedex.Service.RemotePortal;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
///     Stores only the router password encrypted with the same service-owned protector used by Remote
///     Portal credentials.
/// </summary>
internal sealed partial class ManagedPortsSecretStore : IDiagnosticSecretProvider
{
    /// <summary>
    /// The same purpose string is passed to both Protect and Unprotect, so ciphertext written here
    /// is read back under that purpose.
    /// </summary>
    private const string PasswordPurpose = "managed-ports-router-password";
    private readonly PeldedexPaths paths;
    private readonly AtomicJsonStore json = new();
    private readonly IRemotePortalSecretProtector protector;
    /// <summary>
    /// One-slot semaphore, so a read waits for any in-flight read-modify-write in this instance to
    /// finish.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public ManagedPortsSecretStore(PeldedexPaths paths, IRemotePortalSecretProtector protector)
    {
        this.paths = paths;
        this.protector = protector;
    }

    public DiagnosticSource Source => DiagnosticSource.ManagedPorts;

    /// <summary>
    /// Only checks that non-blank ciphertext is stored; it does not decrypt, so it does not prove
    /// the value can be unprotected.
    /// </summary>
    public async Task<bool> HasPasswordAsync(CancellationToken cancellationToken = default)
        => !string.IsNullOrWhiteSpace((await ReadAsync(cancellationToken).ConfigureAwait(false)).RouterPasswordCiphertext);

    public async Task<string?> GetPasswordAsync(CancellationToken cancellationToken = default)
    {
        ManagedPortsEncryptedSecretDocument document = await ReadAsync(cancellationToken).ConfigureAwait(false);
        // Null or whitespace ciphertext yields null instead of being passed to Unprotect.
        return string.IsNullOrWhiteSpace(document.RouterPasswordCiphertext)
            ? null
            : protector.Unprotect(document.RouterPasswordCiphertext, PasswordPurpose);
    }

    public Task SetPasswordAsync(string password, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(password);
        // For example, a 257-character password, or one containing a tab, is rejected here, before
        // the gate is taken and the file touched.
        if (password.Length > 256 || password.Any(char.IsControl))
        {
            throw new ArgumentException("The router password is invalid.", nameof(password));
        }

        // Protect runs inside the mutation, while the gate is held, and only the ciphertext field
        // changes.
        return MutateAsync(document => document with { RouterPasswordCiphertext = protector.Protect(password, PasswordPurpose) }, cancellationToken);
    }

    /// <summary>
    /// Clearing writes the document back with a null ciphertext rather than removing the file, so
    /// other fields are kept.
    /// </summary>
    public Task ClearPasswordAsync(CancellationToken cancellationToken = default)
        => MutateAsync(document => document with { RouterPasswordCiphertext = null }, cancellationToken);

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
        // The read and the write share one gate hold, so two concurrent mutations cannot overwrite
        // each other's changes.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ManagedPortsEncryptedSecretDocument updated = mutation(await ReadCoreAsync(cancellationToken).ConfigureAwait(false));
            await json.WriteAsync(paths.ManagedPortsSecretsPath, updated, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Takes no lock itself; callers must already hold the gate, as ReadAsync and MutateAsync do.
    /// </summary>
    private async Task<ManagedPortsEncryptedSecretDocument> ReadCoreAsync(CancellationToken cancellationToken)
    {
        ManagedPortsEncryptedSecretDocument document = await json
            .ReadAsync<ManagedPortsEncryptedSecretDocument>(paths.ManagedPortsSecretsPath, cancellationToken)
            .ConfigureAwait(false) ?? new();
        // Also applies to a fallback new document, so a failed version check blocks both reading
        // and mutating.
        if (document.SchemaVersion != 1)
        {
            throw new InvalidDataException("The protected Managed Ports credentials use an unsupported schema.");
        }

        return document;
    }
}
