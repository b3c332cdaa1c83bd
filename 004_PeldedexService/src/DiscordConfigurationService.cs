/*
 * Keeps Discord bot secrets on disk as a JSON document in which every value is encrypted
 * separately with Windows DPAPI for the current user, each with entropy tied to its purpose.
 * DiscordSecretStore runs all access through one semaphore. GetAsync reads the file, checks its
 * limits and decrypts it into DiscordSecrets. SaveAsync reads the current document, replaces only
 * the fields the payload supplies, and writes the whole document back. GetDiagnosticSecretsAsync
 * reads the same file through a separate pinned reader and returns the cleartext values as a flat
 * list, turning known failures into an incomplete snapshot instead of throwing.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Serialization;
using System.Collections.Immutable;
using Peldedex.Core.Discord;
using Peldedex.Service.Diagnostics;
using Peldedex.Service.RemotePortal;

namespace Peldedex.Service;

/// <summary>Decrypted runtime secrets. This record must never be serialized.</summary>
internal sealed record DiscordSecrets(
    string? BotToken,
    IReadOnlyDictionary<Guid, string> Webhooks,
    IReadOnlySet<string> Channels,
    IReadOnlySet<string> Guilds,
    IReadOnlySet<string> MutatingUsers);

/// <summary>Sensitive DPAPI boundary for Discord configuration.</summary>
internal sealed record DiscordEncryptedSecrets
{
    /// <summary>
    /// Both read paths reject any schema version other than 1.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public string? BotToken { get; init; }
    /// <summary>
    /// These defaults let a document that lacks these properties load as empty collections.
    /// </summary>
    public IReadOnlyDictionary<Guid, string> Webhooks { get; init; } = new Dictionary<Guid, string>();
    public IReadOnlyList<string> Channels { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Guilds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> MutatingUsers { get; init; } = Array.Empty<string>();
}

internal sealed class DiscordSecretStore : IDiagnosticSecretProvider
{
    /// <summary>
    /// This is the upper limit on each stored base64 ciphertext string; empty strings are rejected
    /// as well.
    /// </summary>
    private const int MaxCiphertext = 8192;
    private readonly PeldedexPaths _paths; private readonly AtomicJsonStore _json = new();
    /// <summary>
    /// A single permit stops a save's read-modify-write from interleaving with reads or with
    /// another save.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    public DiscordSecretStore(PeldedexPaths paths) => _paths = paths;
    public async Task<DiscordSecrets> GetAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try { return Decrypt(await ReadAsync(token).ConfigureAwait(false)); }
        finally { _gate.Release(); }
    }

    public async Task<DiagnosticSecretSnapshot> GetDiagnosticSecretsAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The limit of 131072 bytes (128 KiB) matches the size check in ReadAsync.
            var whole = await DiagnosticPinnedTextFile.ReadAsync(
                _paths.RootDirectory, _paths.DiscordSecretsPath,
                131072, false, cancellationToken)
                .ConfigureAwait(false);
            // A null result is reported as nothing to redact: an empty snapshot marked complete.
            if (whole is null) return DiagnosticSecretSnapshot.CompleteEmpty;
            // The raw file bytes are zeroed whether parsing and decryption succeed or throw.
            try
            {
                var encrypted = JsonSerializer.Deserialize<DiscordEncryptedSecrets>(
                    whole.Bytes, PeldedexJson.Options)
                    ?? throw new System.IO.InvalidDataException("The protected Discord document is invalid.");
                ValidateDiagnosticDocument(encrypted);
                var secrets = Decrypt(encrypted);
                var values = new List<string>();
                values.AddRange(secrets.Webhooks.Values);
                values.AddRange(secrets.Channels); values.AddRange(secrets.Guilds); values.AddRange(secrets.MutatingUsers);
                if (secrets.BotToken is not null) values.Add(secrets.BotToken);
                return new(values, true);
            }
            finally { CryptographicOperations.ZeroMemory(whole.Bytes); }
        }
        catch (Exception exception) when (
            exception is CryptographicException or System.IO.InvalidDataException or System.IO.IOException or
            UnauthorizedAccessException or JsonException or FormatException)
        {
            // Only the listed exception types become a failed snapshot; others, such as
            // cancellation, still propagate.
            return new([], false, DiagnosticPreparationFailure.From(Source, exception));
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// This is stricter than ReadAsync because it also rejects null collections, which JSON can
    /// produce when a property is explicitly null.
    /// </summary>
    private static void ValidateDiagnosticDocument(DiscordEncryptedSecrets value)
    {
        if (value.SchemaVersion != 1 || value.Webhooks is null || value.Channels is null || value.Guilds is null ||
            value.MutatingUsers is null || value.Webhooks.Count > 64 || value.Channels.Count > 32 || value.Guilds.Count > 32 ||
            value.MutatingUsers.Count > 64 || !Bounded(value.BotToken) ||
            value.Webhooks.Any(pair => pair.Value is not { Length: > 0 and <= MaxCiphertext }) ||
            value.Channels.Concat(value.Guilds).Concat(value.MutatingUsers).Any(item => item is not { Length: > 0 and <= MaxCiphertext }))
            throw new System.IO.InvalidDataException("The protected Discord document is invalid.");
    }

    public async Task SaveAsync(Peldedex.Core.Discord.SaveDiscordConfigurationPayload payload, CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Any payload field left null keeps its current ciphertext untouched. For example,
            // sending only AllowedGuildIds re-encrypts the guilds and copies the token, webhooks,
            // channels and users unchanged. ClearBotToken wins over a supplied BotToken.
            var current = await ReadAsync(token).ConfigureAwait(false);
            var next = new DiscordEncryptedSecrets
            {
                BotToken = payload.ClearBotToken ? null
                    : payload.BotToken is null ? current.BotToken : Protect(ValidateToken(payload.BotToken), "bot-token"),
                Webhooks = payload.WebhookUrls is null ? current.Webhooks : EncryptWebhooks(payload.WebhookUrls),
                Channels = payload.AllowedChannelIds is null ? current.Channels : EncryptIds(payload.AllowedChannelIds, "channel"),
                Guilds = payload.AllowedGuildIds is null ? current.Guilds : EncryptIds(payload.AllowedGuildIds, "guild"),
                MutatingUsers = payload.AllowedMutatingUserIds is null ? current.MutatingUsers : EncryptIds(payload.AllowedMutatingUserIds, "user")
            };
            // The whole document is written, including the fields that did not change.
            await _json.WriteAsync(_paths.DiscordSecretsPath, next, token).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }
    private async Task<DiscordEncryptedSecrets> ReadAsync(CancellationToken token)
    {
        var info = new FileInfo(_paths.DiscordSecretsPath);
        // A missing file passes this check. An oversized one is refused before any parsing.
        if (info.Exists && info.Length > 128 * 1024L) throw new InvalidDataException("The protected Discord secret store is too large.");
        // A null read becomes a default empty version-1 document, so the first save starts from
        // nothing.
        var value = await _json.ReadAsync<DiscordEncryptedSecrets>(_paths.DiscordSecretsPath, token).ConfigureAwait(false) ?? new();
        if (value.SchemaVersion != 1 || value.Webhooks.Count > 64 || value.Channels.Count > 32 || value.Guilds.Count > 32 || value.MutatingUsers.Count > 64 ||
            !Bounded(value.BotToken) || value.Webhooks.Any(x => !Bounded(x.Value)) || value.Channels.Any(x => !Bounded(x)) || value.Guilds.Any(x => !Bounded(x)) || value.MutatingUsers.Any(x => !Bounded(x)))
            throw new InvalidDataException("The protected Discord secret store is invalid.");
        return value;
    }
    /// <summary>
    /// Null means the value is absent and is allowed; an empty string is not.
    /// </summary>
    private static bool Bounded(string? value) => value is null || value.Length is > 0 and <= MaxCiphertext;
    private static string ValidateToken(string token)
    {
        // A token is accepted only at 32 to 256 characters, with no control characters and not a
        // placeholder; it is returned unchanged.
        if (token.Length is < 32 or > 256 || token.Any(char.IsControl) || DiscordConfigurationPlaceholders.IsPlaceholder(token))
            throw new ArgumentException("The Discord bot token is invalid.");
        return token;
    }
    private static IReadOnlyDictionary<Guid, string> EncryptWebhooks(IReadOnlyDictionary<Guid, string> values)
    {
        // Each URL is encrypted with entropy "webhook:" plus its Guid in hyphenated D format, so a
        // ciphertext decrypts only under the key it was saved with.
        if (values.Count > 64 || values.Any(pair => DiscordConfigurationPlaceholders.IsPlaceholder(pair.Value) || !Peldedex.Discord.DiscordSafety.IsDiscordWebhookUri(pair.Value)))
            throw new ArgumentException("One or more Discord webhook URLs are invalid.");
        return values.ToDictionary(pair => pair.Key, pair => Protect(pair.Value, $"webhook:{pair.Key:D}"));
    }
    private static IReadOnlyList<string> EncryptIds(IReadOnlyList<string> values, string purpose)
    {
        // Users allow up to 64 entries and channels or guilds up to 32. Ordinal duplicates are
        // rejected, so "everyone" and "EVERYONE" both count as distinct and pass.
        if (values.Count > (purpose == "user" ? 64 : 32) || values.Any(value => !IsAllowedIdentity(value, purpose)) || values.Distinct(StringComparer.Ordinal).Count() != values.Count)
            throw new ArgumentException("One or more Discord authorization IDs are invalid.");
        return values.Select(value => Protect(value, purpose)).ToArray();
    }
    /// <summary>
    /// The "everyone" literal, matched case-insensitively, is accepted only for the user purpose.
    /// It is stored as typed.
    /// </summary>
    private static bool IsAllowedIdentity(string value, string purpose)
        => !DiscordConfigurationPlaceholders.IsPlaceholder(value) &&
            (Peldedex.Discord.DiscordSafety.IsSnowflake(value) || (purpose == "user" && string.Equals(value, "everyone", StringComparison.OrdinalIgnoreCase)));
    /// <summary>
    /// The sets use ordinal comparison. Any ciphertext that fails to unprotect throws
    /// CryptographicException and aborts the whole decrypt.
    /// </summary>
    private static DiscordSecrets Decrypt(DiscordEncryptedSecrets value) => new(
        value.BotToken is null ? null : Unprotect(value.BotToken, "bot-token"),
        value.Webhooks.ToDictionary(pair => pair.Key, pair => Unprotect(pair.Value, $"webhook:{pair.Key:D}")),
        value.Channels.Select(x => Unprotect(x, "channel")).ToHashSet(StringComparer.Ordinal),
        value.Guilds.Select(x => Unprotect(x, "guild")).ToHashSet(StringComparer.Ordinal),
        value.MutatingUsers.Select(x => Unprotect(x, "user")).ToHashSet(StringComparer.Ordinal));

    public DiagnosticSource Source => DiagnosticSource.Discord;

    /// <summary>
    /// The stored form is the base64 of the DPAPI blob. CurrentUser scope means only the same
    /// Windows account can unprotect it.
    /// </summary>
    private static string Protect(string value, string purpose) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy(purpose), DataProtectionScope.CurrentUser));
    private static string Unprotect(string value, string purpose)
    {
        // The cleartext byte buffer is zeroed once the string has been built.
        var clear = ProtectedData.Unprotect(Convert.FromBase64String(value), Entropy(purpose), DataProtectionScope.CurrentUser);
        try { return Encoding.UTF8.GetString(clear); }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }
    /// <summary>
    /// The entropy is a SHA-256 hash of a fixed prefix plus the purpose, so a value protected as
    /// "channel" will not unprotect as "guild".
    /// </summary>
    private static byte[] Entropy(string purpose) =>
        SHA256.HashData(Encoding.UTF8.GetBytes("Peldedex.Discord.v1\n" + purpose));
}
