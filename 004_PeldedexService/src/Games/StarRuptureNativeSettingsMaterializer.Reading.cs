using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Peldedex.Service.Games;

internal sealed partial class StarRuptureNativeSettingsMaterializer
{
    /// <summary>
    /// Reads one native JSON settings file as an object. A missing file gives an empty object when
    /// it is optional; anything oversized, not strict UTF-8, nested deeper than 16 or not an object
    /// is refused so the original is left unchanged.
    /// </summary>
    private static JsonObject ParseNative((bool Exists, byte[]? Data) original, bool optional)
    {
        if (!original.Exists || original.Data is null)
        {
            return optional
                ? new JsonObject()
                : throw new InvalidDataException("StarRupture's native startup settings file is missing. Install or update the server, then try again.");
        }
        if (original.Data.Length > MaximumNativeBytes)
        {
            throw new InvalidDataException("StarRupture native settings exceed their size limit. Existing settings were left unchanged.");
        }
        try
        {
            return JsonNode.Parse(StrictUtf8.GetString(original.Data), documentOptions: new JsonDocumentOptions { MaxDepth = 16 }) as JsonObject
                ?? throw new InvalidDataException("StarRupture native settings are not a JSON object. Existing settings were left unchanged.");
        }
        catch (Exception exception) when (exception is JsonException or DecoderFallbackException)
        {
            throw new InvalidDataException("StarRupture native settings could not be read. Existing settings were left unchanged.", exception);
        }
    }

    /// <summary>
    /// The protected binding of the last materialized credentials. A missing, unreadable or foreign
    /// binding counts as none, so both credential documents are written again.
    /// </summary>
    private CredentialBinding? ReadBinding(Guid profileId, (bool Exists, byte[]? Data) state)
    {
        if (!state.Exists || state.Data is null)
        {
            return null;
        }
        byte[] clear;
        try
        {
            clear = _protector.Unprotect(profileId, state.Data);
        }
        catch (CryptographicException)
        {
            return null;
        }
        try
        {
            var binding = JsonSerializer.Deserialize<CredentialBinding>(clear);
            return binding is not null && binding.Version == 1 && binding.ProfileId == profileId
                   && binding.PublicKeyHash == StarRupturePasswordEncryption.PublicSpkiSha256
                ? binding
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
        }
    }
}
