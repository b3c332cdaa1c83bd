/*
 * Maps offsite backups to storage object names and string metadata, and maps them back. Names take
 * the form "peldedex/{profile GUID}/{backup id}", with ".kenc" appended when the object is
 * encrypted. Create turns an upload request into a metadata dictionary, and TryRead rebuilds an
 * OffsiteObject from a listed name plus that metadata. TryRead returns null rather than throwing
 * when the two do not agree.
 */
using System.Globalization;
using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Ipc;

namespace Peldedex.Service.Backups;

internal sealed record OffsiteObject(
    OffsiteTargetKind Target,
    Guid ProfileId,
    string BackupId,
    ServerBackupKind Kind,
    DateTimeOffset CreatedAtUtc,
    long PlainSizeBytes,
    string PlainSha256,
    long StoredBytes,
    string ObjectName,
    string ObjectId,
    bool Encrypted = true,
    bool HasSettings = false);

internal sealed record OffsiteUploadRequest(
    Guid ProfileId,
    string BackupId,
    ServerBackupKind Kind,
    DateTimeOffset CreatedAtUtc,
    string StoredPath,
    OffsiteEnvelopeResult Envelope,
    bool Encrypted = true);

internal static class OffsiteObjectMetadata
{
    internal const string Extension = ".kenc";
    internal const string PlainFormat = "zip";
    internal const string FormatKey = "peldedex-format";
    internal const string KindKey = "peldedex-kind";
    internal const string CreatedKey = "peldedex-created";
    internal const string PlainSizeKey = "peldedex-plain-size";
    internal const string PlainSha256Key = "peldedex-plain-sha256";
    internal const string CipherSha256Key = "peldedex-cipher-sha256";
    internal const string RootPrefix = "peldedex/";

    /// <summary>
    /// The "D" format gives the hyphenated 36-character GUID, and the trailing slash keeps one
    /// profile's prefix from matching a longer segment.
    /// </summary>
    internal static string Prefix(Guid profileId) => $"{RootPrefix}{profileId:D}/";
    /// <summary>
    /// Takes the text between RootPrefix and the next slash, so "peldedex/{guid}/x.kenc" yields
    /// that guid. Segments that fail to parse, or that parse to Guid.Empty, are dropped, and
    /// duplicates appear once.
    /// </summary>
    internal static IReadOnlyList<Guid> ServerIds(IEnumerable<string> names) =>
        names.Where(name => name.StartsWith(RootPrefix, StringComparison.Ordinal))
            .Select(name => name[RootPrefix.Length..].Split('/')[0])
            .Select(segment => Guid.TryParseExact(segment, "D", out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToArray();
    /// <summary>
    /// Both name builders reject a bad backup id by throwing, so an invalid name never reaches
    /// storage.
    /// </summary>
    internal static string SettingsName(Guid profileId, string backupId, bool encrypted) =>
        !OffsiteBackupRules.IsBackupId(backupId)
            ? throw new InvalidDataException("The backup identity is invalid.")
            : Prefix(profileId) + backupId + (encrypted ? ".settings.kenc" : ".settings.json");
    internal static string ObjectName(Guid profileId, string backupId, bool encrypted = true) =>
        !OffsiteBackupRules.IsBackupId(backupId)
            ? throw new InvalidDataException("The backup identity is invalid.")
            : Prefix(profileId) + backupId + (encrypted ? Extension : string.Empty);

    /// <summary>
    /// The format value ("1" for encrypted, "zip" for plain) must later match the name's suffix, or
    /// TryRead rejects the object. Numbers use the invariant culture so that TryRead's parse
    /// round-trips them.
    /// </summary>
    internal static Dictionary<string, string> Create(OffsiteUploadRequest request) => new(StringComparer.Ordinal)
    {
        [FormatKey] = request.Encrypted ? "1" : PlainFormat,
        [KindKey] = request.Kind.ToString(),
        [CreatedKey] = request.CreatedAtUtc.ToUnixTimeMilliseconds()
            .ToString(CultureInfo.InvariantCulture),
        [PlainSizeKey] = request.Envelope.PlainLength.ToString(CultureInfo.InvariantCulture),
        [PlainSha256Key] = request.Envelope.PlainSha256,
        [CipherSha256Key] = request.Envelope.CipherSha256
    };

    internal static OffsiteObject? TryRead(
        OffsiteTargetKind target,
        Guid profileId,
        string objectName,
        IReadOnlyDictionary<string, string> info,
        long storedBytes,
        string objectId)
    {
        var prefix = Prefix(profileId);
        if (!objectName.StartsWith(prefix, StringComparison.Ordinal)) return null;
        // Encryption is inferred only from the name suffix, and the id is whatever lies between
        // the prefix and that suffix.
        var encrypted = objectName.EndsWith(Extension, StringComparison.Ordinal);
        var id = encrypted
            ? objectName[prefix.Length..^Extension.Length]
            : objectName[prefix.Length..];
        // NumberStyles.None accepts digits only, so negative, signed or padded numbers are
        // rejected. The kind must be a defined enum member, and the plain hash must be 64
        // lowercase hex characters.
        if (!OffsiteBackupRules.IsBackupId(id) ||
            !info.TryGetValue(FormatKey, out var format) ||
            format != (encrypted ? "1" : PlainFormat) ||
            !info.TryGetValue(KindKey, out var kindText) ||
            !Enum.TryParse<ServerBackupKind>(kindText, false, out var kind) ||
            !Enum.IsDefined(kind) ||
            !info.TryGetValue(CreatedKey, out var createdText) ||
            !long.TryParse(createdText, NumberStyles.None, CultureInfo.InvariantCulture, out var created) ||
            !info.TryGetValue(PlainSizeKey, out var plainSizeText) ||
            !long.TryParse(plainSizeText, NumberStyles.None, CultureInfo.InvariantCulture, out var plainSize) ||
            !info.TryGetValue(PlainSha256Key, out var plainSha) ||
            !IsHex(plainSha, 64))
        {
            return null;
        }
        // FromUnixTimeMilliseconds throws for values beyond year 9999, for example
        // 253402300800000, and this becomes a null result.
        try
        {
            return new(target, profileId, id, kind, DateTimeOffset.FromUnixTimeMilliseconds(created),
                plainSize, plainSha, storedBytes, objectName, objectId, encrypted);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only lowercase hex digits pass, so an uppercase hash fails even when its length is right.
    /// </summary>
    internal static bool IsHex(string? value, int length) =>
        value is not null && value.Length == length &&
        value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
