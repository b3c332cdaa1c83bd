/*
 * Persists the password verifier as JSON at the path given by PeldedexPaths and reads it back,
 * refusing a stored verifier that fails WebAccessPassword's format checks.
 */
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Core.Networking;

/// <summary>
/// Atomically stores the app-managed verifier.
/// </summary>
public sealed class WebAccessPasswordStore
{
    private readonly PeldedexPaths _paths;
    private readonly AtomicJsonStore _json;

    public WebAccessPasswordStore(PeldedexPaths paths)
    {
        _paths = paths;
        _json = new();
    }

    public string FilePath => _paths.WebAccessPasswordPath;

    public async Task<WebAccessPasswordVerifier?> GetAsync(CancellationToken cancellationToken = default)
    {
        var verifier = await _json.ReadAsync<WebAccessPasswordVerifier>(FilePath, cancellationToken)
            .ConfigureAwait(false);
        // A null read result is passed through as no password; a record that is present but
        // malformed raises InvalidDataException.
        return verifier is null || WebAccessPassword.IsWellFormed(verifier) ? verifier
            : throw new InvalidDataException("The Web Control password file is invalid. Set the password again in Peldedex Desktop.");
    }

    public Task SetAsync(string password, CancellationToken cancellationToken = default)
        => _json.WriteAsync(FilePath, WebAccessPassword.CreateVerifier(password), cancellationToken);

    public Task ClearAsync(CancellationToken cancellationToken = default)
        => Task.Run(() => File.Delete(FilePath), cancellationToken);
}
