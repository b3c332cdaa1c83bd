using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Backup.Offsite;

/// <summary>
///     The keys half of an offsite setup, carried as its own file: the command key(s) a second PC uses to read what is already there, and
///     the provider settings with their secrets. Holding the command key alone opens the backups; holding this file alone still needs the
///     provider keys inside it.
/// </summary>
public sealed record OffsiteKeysFileContent(
    /// <summary>Every command key, at most 17.</summary>
    IReadOnlyList<byte[]> Keys,
    /// <summary>The B2 credentials behind the backups; <c>null</c> when there is none.</summary>
    OffsiteKeysB2? BackblazeB2,
    /// <summary>The S3 credentials behind the backups; <c>null</c> when there is none.</summary>
    OffsiteKeysS3? S3,
    /// <summary>The drive folders of the setup.</summary>
    IReadOnlyList<OffsiteKeysFolder> Folders,
    DateTimeOffset ExportedUtc,
    string? ExportedFrom);

/// <summary>The B2 credentials of an offsite setup, secrets included.</summary>
public sealed record OffsiteKeysB2(bool Enabled, string? KeyId, string? ApplicationKey, string? BucketName);

/// <summary>The S3 credentials of an offsite setup, secrets included.</summary>
public sealed record OffsiteKeysS3(bool Enabled, string? Endpoint, string? Region, string? BucketName, string? AccessKeyId, string? SecretAccessKey);

/// <summary>One drive folder of an offsite setup; there may be several.</summary>
public sealed record OffsiteKeysFolder(bool Enabled, string? Path);

/// <summary>
///     The keys file of an offsite setup: a small JSON document carrying the command key(s) plus the setup that goes with them.
///     <see cref="Read" /> validates everything it returns, so the caller applies it on trust.
/// </summary>
/// <remarks>
///     The file holds the command key(s) in plain text, which anyone who reads it can use to read everything, not only to add backups.
///     Keep it off the Peldedex PC.
/// </remarks>
public static class OffsiteKeysFile
{
    public const string FileExtension = ".json";

    /// <summary>The most keys the file carries; a file that carries more is refused.</summary>
    public const int MaximumKeys = 17;

    private const string Format = "peldedex-offsite-keys";
    private const int Version = 1;

    /// <summary>What a reader will look at or accept.</summary>
    private const int MaximumLength = 65536;

    /// <summary>
    /// The Web defaults give camelCase names that read case-insensitively. Null providers are left
    /// out of the file. Any unknown property makes deserialization throw, which then reads as "not
    /// a keys file".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    ///     The file name a save defaults to; the name is irrelevant to the restore, it reads the content rather than the name, but a
    ///     name that names what is inside it says what the file is when somebody finds it.
    /// </summary>
    public static string SuggestedFileName(string keyId) => "Peldedex offsite keys " + keyId + FileExtension;

    /// <summary>
    ///     Renders a keys file: a magic string and version for a reader to check, the keys with their ids, and the setup pieces.
    /// </summary>
    public static string Write(OffsiteKeysFileContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Write runs the same checks as Read, so it refuses to render content that a reader would
        // turn away.
        Validate(content);

        var document = new Document
        {
            Format = Format,
            Version = Version,
            Note = "Peldedex offsite keys. Anyone with this file can read your offsite backups. Keep it off the Peldedex PC.",
            ExportedUtc = content.ExportedUtc,
            ExportedFrom = content.ExportedFrom,
            Keys = content.Keys.Select(static key => new KeyEntry { Id = OffsiteBackupEnvelope.KeyId(key), Key = Convert.ToBase64String(key) }).ToArray(),
            BackblazeB2 = content.BackblazeB2,
            S3 = content.S3,
            Folders = content.Folders.ToArray()
        };

        return JsonSerializer.Serialize(document, Json);
    }

    /// <summary>
    ///     Reads a keys file, refusing anything it does not understand and anything that does not add up: a command key that is not 32
    ///     bytes or whose identifier disagrees with it, or settings the backup rules refuse. Throws <see cref="InvalidDataException" />
    ///     with a message fit to show the person.
    /// </summary>
    public static OffsiteKeysFileContent Read(string text)
    {
        // Oversized text is refused before parsing, so a large file is never handed to the
        // deserializer.
        if (string.IsNullOrEmpty(text) || text.Length > MaximumLength)
        {
            throw new InvalidDataException("This is not a Peldedex offsite keys file.");
        }

        Document? document;
        try
        {
            document = JsonSerializer.Deserialize<Document>(text, Json);
        }
        catch (JsonException)
        {
            throw new InvalidDataException("This is not a Peldedex offsite keys file.");
        }

        // A JSON null literal deserializes to null. Missing key or folder arrays make the file
        // unusable too, so they get the same refusal as a wrong format.
        if (document is null || document.Format != Format || document.Keys is null || document.Folders is null)
        {
            throw new InvalidDataException("This is not a Peldedex offsite keys file.");
        }

        // Only the exact version is accepted. The format check comes first, so a foreign file is
        // never reported as coming from another version.
        if (document.Version != Version)
        {
            throw new InvalidDataException("This keys file comes from a newer Peldedex version.");
        }

        var keys = new List<byte[]>();
        foreach (var entry in document.Keys)
        {
            byte[] key;
            try
            {
                key = Convert.FromBase64String(entry.Key ?? string.Empty);
            }
            catch (FormatException)
            {
                throw new InvalidDataException("The keys file is damaged.");
            }

            // The stored identifier has to match the one computed from the decoded bytes, so a
            // corrupted or swapped key is refused rather than imported.
            if (key.Length != 32 || OffsiteBackupEnvelope.KeyId(key) != entry.Id)
            {
                throw new InvalidDataException("The keys file is damaged.");
            }

            keys.Add(key);
        }

        var content = new OffsiteKeysFileContent(keys, document.BackblazeB2, document.S3, document.Folders, document.ExportedUtc, document.ExportedFrom);
        // The loop only checks each key on its own. The key count, duplicate identifiers, folder
        // count and provider settings are checked here, once the whole content is assembled.
        Validate(content);

        return content;
    }

    private static void Validate(OffsiteKeysFileContent content)
    {
        // A valid set has 1 to 17 keys, each exactly 32 bytes, with no two sharing an identifier
        // under ordinal comparison, at most 8 folders and an ExportedFrom of at most 64
        // characters. Anything outside that reads as damaged.
        if (content.Keys.Count is > MaximumKeys or 0 || content.Keys.Any(static key => key.Length != 32)
            || content.Keys.Select(static key => OffsiteBackupEnvelope.KeyId(key)).Distinct(StringComparer.Ordinal).Count() != content.Keys.Count
            || content.Folders.Count > 8 || content.ExportedFrom?.Length > 64)
        {
            throw new InvalidDataException("The keys file is damaged.");
        }

        if (content.BackblazeB2 is { } b2)
        {
            // The shared backup rules run first. A B2 block still needs its key id, application
            // key and bucket even when it is disabled.
            OffsiteBackupRules.ValidateSettings(new OffsiteBackupSettingsPayload(b2.Enabled, b2.BucketName, null, b2.KeyId, b2.ApplicationKey, false, false, null, null, null));
            if (string.IsNullOrEmpty(b2.KeyId) || string.IsNullOrEmpty(b2.ApplicationKey) || string.IsNullOrEmpty(b2.BucketName))
            {
                throw new InvalidDataException("The keys file is damaged.");
            }
        }

        if (content.S3 is { } s3)
        {
            OffsiteBackupRules.ValidateS3(new OffsiteS3SettingsPayload(s3.Enabled, s3.Endpoint, s3.Region, s3.BucketName, null, s3.AccessKeyId, s3.SecretAccessKey, false));
            // Only the access key id, endpoint and bucket are required here. Region and secret are
            // left to the S3 rules.
            if (string.IsNullOrEmpty(s3.AccessKeyId) || string.IsNullOrEmpty(s3.Endpoint) || string.IsNullOrEmpty(s3.BucketName))
            {
                throw new InvalidDataException("The keys file is damaged.");
            }
        }

        foreach (var folder in content.Folders)
        {
            // Each folder path must pass the drive-folder shape rule, whether or not that folder
            // is enabled.
            OffsiteBackupRules.ValidateDriveFolderShape(folder.Path);
        }
    }

    private sealed class Document
    {
        /// <summary>Always <c>peldedex-offsite-keys</c>; a reader that does not see it refuses the file instead of guessing.</summary>
        public string? Format { get; set; }
        /// <summary>The change number; a reader accepts only this one, because keys and settings are too easy to get wrong to read loosely.</summary>
        public int Version { get; set; }
        public string? Note { get; set; }
        /// <summary>When it was exported, for the person's records.</summary>
        public DateTimeOffset ExportedUtc { get; set; }
        public string? ExportedFrom { get; set; }
        public KeyEntry[]? Keys { get; set; }
        /// <summary>The B2 credentials behind the backups, secrets included; <c>null</c> when there is none.</summary>
        public OffsiteKeysB2? BackblazeB2 { get; set; }
        /// <summary>The S3 credentials behind the backups, secrets included; <c>null</c> when there is none.</summary>
        public OffsiteKeysS3? S3 { get; set; }
        /// <summary>The drive folders of the setup.</summary>
        public OffsiteKeysFolder[]? Folders { get; set; }
    }

    /// <summary>A command key with its identifier, so a reader can spot one that does not belong.</summary>
    private sealed class KeyEntry
    {
        /// <summary>The identifier <see cref="OffsiteBackupEnvelope.KeyId" /> gives the key; checked against the key it carries.</summary>
        public string? Id { get; set; }
        /// <summary>Standard base64 of the 32 key bytes.</summary>
        public string? Key { get; set; }
    }
}
