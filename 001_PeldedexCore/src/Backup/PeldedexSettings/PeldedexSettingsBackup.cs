using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Backup.PeldedexSettings;

/// <summary>One named group of settings, with the name and description Settings shows for it.</summary>
public sealed record PeldedexSettingsGroupInfo(string Id, string Name, string Description);

/// <summary>The settings groups this build understands.</summary>
/// <remarks>
/// Ids are the keys of the <c>Groups</c> map in a backup file, so they must not change. Names are what families see and may change freely.
/// </remarks>
public static class PeldedexSettingsGroups
{
    /// <summary>The Discord bot, its outbound webhooks, its channels and who may use its commands.</summary>
    public const string Discord = "discord";

    /// <summary>The Remote Portal — its address, its key and the remote-start passwords.</summary>
    public const string RemotePortal = "remotePortal";

    /// <summary>Managed Ports — the router's address, its sign-in and the ports Peldedex opens.</summary>
    public const string ManagedPorts = "managedPorts";

    /// <summary>The host's sleep and wake schedule.</summary>
    public const string HostSchedule = "hostSchedule";

    /// <summary>Peldedex's own email — mail server, addresses and sign-in.</summary>
    public const string Email = "email";

    /// <summary>The weekly digest — where it goes and when it is sent.</summary>
    public const string WeeklyDigest = "weeklyDigest";

    /// <summary>The warnings a player sees before a shutdown or restart.</summary>
    public const string PlayerWarnings = "playerWarnings";

    /// <summary>The password for Peldedex's own web page on the network.</summary>
    public const string WebPassword = "webPassword";

    /// <summary>The offsite locations — a backup folder, Backblaze B2 and S3 — with their keys.</summary>
    public const string Offsite = "offsite";

    /// <summary>Display preferences — language, full debug logs and the desktop gadgets.</summary>
    public const string Preferences = "preferences";

    /// <summary>Every group, in the order Settings shows them.</summary>
    public static IReadOnlyList<PeldedexSettingsGroupInfo> All { get; } =
    [
        new(Discord, "Discord", "Bot, webhooks, channels and who may use commands."),
        new(RemotePortal, "Remote Portal", "Portal address, its key and remote-start passwords."),
        new(ManagedPorts, "Managed Ports", "Router address, sign-in and the ports Peldedex opens."),
        new(HostSchedule, "Host schedule", "When the PC sleeps and wakes."),
        new(Email, "Email", "Mail server, addresses and sign-in."),
        new(WeeklyDigest, "Weekly digest", "Where and when the weekly summary goes."),
        new(PlayerWarnings, "Player warnings", "Warnings players get before a shutdown or restart."),
        new(WebPassword, "Local Web password", "The password for Peldedex's web page on your network."),
        new(Offsite, "Offsite backup locations", "Backup folder, Backblaze B2 and S3, with their keys."),
        new(Preferences, "Display preferences", "Language, Full Debug Logs and Desktop Gadgets."),
    ];

    /// <summary>True when this build knows this group id.</summary>
    public static bool IsKnown(string id) => All.Any(group => string.Equals(group.Id, id, StringComparison.Ordinal));

    /// <summary>The display name for a group id, falling back to the id itself for a group this build does not know.</summary>
    public static string NameOf(string id) => All.FirstOrDefault(group => group.Id == id)?.Name ?? id;
}

/// <summary>What a settings backup file holds once it is read.</summary>
/// <remarks>
/// A newer release that adds a group simply introduces a new id; an older release reading that file ignores the unknown group and
/// restores what it understands. A group's payload is kept as raw JSON and handed back as it was written.
/// </remarks>
/// <param name="BackupId">The backup's own ID.</param>
/// <param name="CreatedUtc">When the backup was made.</param>
/// <param name="PeldedexVersion">The release that made it.</param>
/// <param name="Groups">Each group id and its settings, exactly as serialized. Unknown ids are dropped on read.</param>
/// <param name="GroupsWithSecrets">The groups whose values the restore phrase may unlock.</param>
/// <param name="Secrets">The sealed secrets, present when the backup was made with a restore phrase.</param>
public sealed record PeldedexSettingsBackupContent(
    string BackupId,
    DateTimeOffset CreatedUtc,
    string PeldedexVersion,
    IReadOnlyDictionary<string, JsonElement> Groups,
    IReadOnlyList<string> GroupsWithSecrets,
    PeldedexSettingsSealedSecrets? Secrets);

/// <summary>
/// Reads and writes the file that IS a Peldedex settings backup: plaintext groups, and everything secret sealed.
/// </summary>
/// <remarks>
/// Groups are stored as plain JSON; secret values travel only sealed with the restore phrase. An unknown group id is dropped on read,
/// and a file of another format version is recognized but refused.
/// </remarks>
public static class PeldedexSettingsBackupFile
{
    /// <summary>
    /// Written into every file and compared on read, so changing it makes all earlier backups
    /// unreadable.
    /// </summary>
    private const string Format = "peldedex-settings-backup";
    /// <summary>
    /// A file whose version differs from this one is refused with its own message, not treated as
    /// corrupt.
    /// </summary>
    private const int Version = 1;

    /// <summary>The extension every settings backup file carries.</summary>
    public const string FileExtension = ".peldedex-settings.json";

    /// <summary>The largest accepted file, in characters. A settings file is small by design; this bounds a hostile or corrupt one.</summary>
    public const int MaximumLength = 768 * 1024;

    /// <summary>
    /// Disallow applies to the top level and to the secrets object, so an unknown field there fails
    /// as not a backup. Unknown keys inside Groups are only map keys and still parse.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>Creates a backup ID from the current time. Sorts by name and is safe inside a file name and URL.</summary>
    public static string NewBackupId(DateTimeOffset now) =>
        "peldedex-settings-" + now.UtcDateTime.ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>True for the ID format Peldedex itself produces.</summary>
    public static bool IsBackupId(string? id) =>
        id is { Length: > 17 and <= 64 }
        && id.StartsWith("peldedex-settings-", StringComparison.Ordinal)
        && id[17..].All(c => char.IsAsciiDigit(c) || c == '-');

    /// <summary>Writes one settings backup file.</summary>
    public static string Write(PeldedexSettingsBackupContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        if (!IsBackupId(content.BackupId))
        {
            throw new ArgumentException("The settings backup ID is invalid.", nameof(content));
        }

        // Read refuses a file that lists groups with secrets but has no Secrets, so Write refuses
        // to produce one.
        if (content.GroupsWithSecrets.Count > 0 && content.Secrets is null)
        {
            throw new ArgumentException("Groups with secrets need sealed secrets.", nameof(content));
        }

        // Note is fixed text for a person opening the file. Read ignores it.
        return JsonSerializer.Serialize(new Document
        {
            Format = Format,
            Version = Version,
            Note = "Peldedex settings backup. Secrets are locked with your four-word restore phrase.",
            BackupId = content.BackupId,
            CreatedUtc = content.CreatedUtc,
            PeldedexVersion = content.PeldedexVersion,
            Groups = content.Groups.ToDictionary(pair => pair.Key, pair => pair.Value),
            GroupsWithSecrets = content.GroupsWithSecrets.ToArray(),
            Secrets = content.Secrets,
        }, Json);
    }

    /// <summary>Reads one settings backup file, rejecting anything that is not one.</summary>
    public static PeldedexSettingsBackupContent Read(string text)
    {
        // A null, an empty string and text over 786,432 characters all get the same message.
        if (string.IsNullOrEmpty(text) || text.Length > MaximumLength)
        {
            throw NotASettingsBackup();
        }

        Document? document;
        try
        {
            // Malformed JSON, a wrong value type and an unknown top-level field all surface here
            // as JsonException.
            document = JsonSerializer.Deserialize<Document>(text, Json);
        }
        catch (JsonException)
        {
            throw NotASettingsBackup();
        }

        // Format is checked before Version, so unrelated JSON that carries a version number still
        // gets the general message.
        if (document is null
            || document.Format != Format
            || document.Groups is null
            || document.GroupsWithSecrets is null
            || !IsBackupId(document.BackupId)
            || document.PeldedexVersion is null)
        {
            throw NotASettingsBackup();
        }

        // A settings file of another version is recognizable, not corrupt, and is refused with its own message.
        if (document.Version != Version)
        {
            throw new InvalidDataException("This settings backup comes from a newer Peldedex version.");
        }

        // This tests the list before unknown ids are filtered out. A file naming only unknown
        // groups with secrets still needs Secrets.
        if (document.GroupsWithSecrets.Length > 0 && document.Secrets is null)
        {
            throw NotASettingsBackup();
        }

        if (document.Secrets is not null)
        {
            // Any exception this raises leaves Read before content is built.
            PeldedexSettingsSecrets.ReadParameters(document.Secrets);
        }

        // Only known groups that hold a JSON object are kept. Cloning detaches each entry from the parsed document.
        var groups = document.Groups
            .Where(pair => PeldedexSettingsGroups.IsKnown(pair.Key) && pair.Value.ValueKind == JsonValueKind.Object)
            .ToDictionary(pair => pair.Key, pair => pair.Value.Clone(), StringComparer.Ordinal);

        // GroupsWithSecrets is not checked against the kept groups, so it may name a group with no
        // payload.
        return new PeldedexSettingsBackupContent(
            document.BackupId,
            document.CreatedUtc,
            document.PeldedexVersion,
            groups,
            document.GroupsWithSecrets.Where(PeldedexSettingsGroups.IsKnown).Distinct().ToArray(),
            document.Secrets);
    }

    /// <summary>
    /// Every shape failure shares this message, so callers cannot tell which check failed.
    /// </summary>
    private static InvalidDataException NotASettingsBackup() => new("This is not a Peldedex settings backup.");

    /// <summary>
    /// Mirrors the file's layout. Web defaults turn these names into camelCase JSON keys.
    /// </summary>
    private sealed class Document
    {
        public string? Format { get; set; }
        /// <summary>
        /// A missing version reads as 0 rather than null, so it is reported as another version.
        /// </summary>
        public int Version { get; set; }
        /// <summary>
        /// Needed only so that a file carrying a note still parses under Disallow.
        /// </summary>
        public string? Note { get; set; }
        public string? BackupId { get; set; }
        /// <summary>
        /// A missing time reads as DateTimeOffset.MinValue and is accepted.
        /// </summary>
        public DateTimeOffset CreatedUtc { get; set; }
        public string? PeldedexVersion { get; set; }
        public Dictionary<string, JsonElement>? Groups { get; set; }
        public string[]? GroupsWithSecrets { get; set; }
        public PeldedexSettingsSealedSecrets? Secrets { get; set; }
    }
}
