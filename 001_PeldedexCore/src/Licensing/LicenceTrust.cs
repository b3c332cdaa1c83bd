/*
 * Reads signed licence and refusal documents: each read passes the document to Verify with a kind,
 * stops with null when Verify gives nothing, then parses fixed JSON fields. A missing or mistyped
 * field or a malformed time also gives null. The public readers differ only in how the parsed
 * installation and machine must compare with the caller's values, always through FixedEquals.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Peldedex.Core.Licensing;

public sealed partial class LicenceTrust
{
    private readonly IReadOnlyDictionary<string, string> publicKeyPemByKeyId;

    public LicenceTrust(IReadOnlyDictionary<string, string> publicKeyPemByKeyId)
    {
        this.publicKeyPemByKeyId = publicKeyPemByKeyId;
    }

    public bool HasKeys => publicKeyPemByKeyId.Count > 0;

    public static LicenceTrust Official { get; } = new(PeldedexCaProof.OfficialSigningKeys);

    public LicenceDocument? ReadLicence(SignedDocument signed, string installation, string machine)
    {
        var licence = ReadAnyLicence(signed);
        // Both must match, so a licence for this installation but another machine gives null.
        if (licence is null || !FixedEquals(licence.Installation, installation) || !FixedEquals(licence.Machine, machine))
            return null;
        return licence;
    }

    public LicenceDocument? ReadLicenceOfAnotherInstallation(SignedDocument signed, string installation, string machine)
    {
        var licence = ReadAnyLicence(signed);
        // This is the inverse of ReadLicence: null when both match, so a licence returns only when
        // its installation or machine differs.
        if (licence is null || (FixedEquals(licence.Installation, installation) && FixedEquals(licence.Machine, machine)))
            return null;
        return licence;
    }

    private LicenceDocument? ReadAnyLicence(SignedDocument signed)
    {
        using var document = Verify(signed, "licence");
        if (document is null) return null;
        try
        {
            var root = document.RootElement;
            var result = new LicenceDocument(Text(root, "licenceId"), Text(root, "installation"), Text(root, "machine"),
                Time(root, "issuedAtUtc"), Time(root, "expiresAtUtc"), Time(root, "renewAfterUtc"),
                root.GetProperty("confirmed").GetBoolean(), root.GetProperty("seats").GetInt32(), root.GetProperty("cameFromDemo").GetBoolean(), Text(root, "source"));
            // A 32-character licenceId with expiry after issue passes; expiry equal to issue gives
            // null.
            return result.LicenceId.Length == 32 && result.ExpiresAtUtc > result.IssuedAtUtc ? result : null;
        }
        catch (Exception exception) when (exception is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // GetProperty on a missing field, GetBoolean or GetInt32 on a wrong kind, and
            // ParseExact on bad text land here.
            return null;
        }
    }

    public LicenceRefusal? ReadRefusal(SignedDocument signed, string installation)
    {
        using var document = Verify(signed, "refusal");
        if (document is null) return null;
        try
        {
            var root = document.RootElement;
            var result = new LicenceRefusal(Text(root, "licenceId"), Text(root, "installation"), Text(root, "code"), Time(root, "issuedAtUtc"));
            // The code must have 1 to 64 characters, so a JSON null code, read as empty, fails.
            return result.Code.Length is > 0 and <= 64 && FixedEquals(result.Installation, installation) ? result : null;
        }
        catch (Exception exception) when (exception is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// A JSON null string becomes empty rather than throwing.
    /// </summary>
    private static string Text(JsonElement root, string name) => root.GetProperty(name).GetString() ?? "";
    /// <summary>
    /// Only whole seconds with a literal trailing Z parse; fractional seconds or an offset throw
    /// FormatException.
    /// </summary>
    private static DateTimeOffset Time(JsonElement root, string name) => DateTimeOffset.ParseExact(Text(root, name),
        "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    private static bool FixedEquals(string left, string right) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(left), Encoding.UTF8.GetBytes(right));
}
