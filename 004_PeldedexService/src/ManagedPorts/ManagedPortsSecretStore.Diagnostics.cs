using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Service.Diagnostics;
using Peldedex.Service.RemotePortal;

namespace Peldedex.Service.ManagedPorts;

internal sealed partial class ManagedPortsSecretStore
{
    /// <summary>
    /// The router password for diagnostics to hide. No stored password gives a complete, empty
    /// set; a read failure gives an incomplete snapshot carrying the failure.
    /// </summary>
    public async Task<DiagnosticSecretSnapshot> GetDiagnosticSecretsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var password = await GetPasswordAsync(cancellationToken).ConfigureAwait(false);
            return string.IsNullOrEmpty(password)
                ? DiagnosticSecretSnapshot.CompleteEmpty
                : new DiagnosticSecretSnapshot([password], true, null);
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidDataException or IOException or
                                   UnauthorizedAccessException or JsonException or FormatException)
        {
            return new DiagnosticSecretSnapshot(Array.Empty<string>(), false, DiagnosticPreparationFailure.From(Source, ex));
        }
    }
}
