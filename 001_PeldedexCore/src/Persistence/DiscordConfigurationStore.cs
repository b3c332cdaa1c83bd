using Peldedex.Core.Discord;
using Peldedex.Core.Paths;

namespace Peldedex.Core.Persistence;

/// <summary>Loads and atomically saves Discord configuration only.</summary>
public sealed class DiscordConfigurationStore
{
    private PeldedexPaths _paths;
    private readonly AtomicJsonStore _json;

    /// <summary>Creates a Discord configuration store.</summary>
    public DiscordConfigurationStore(PeldedexPaths paths)
    {
        _paths = paths;
        _json = new AtomicJsonStore();
    }

    /// <summary>Loads and validates stored Discord settings.</summary>
    public async Task<DiscordConfiguration> GetAsync(CancellationToken cancellationToken = default)
    {
        // An absent file becomes a default configuration, which still goes through validation.
        var configuration = await _json.ReadAsync<DiscordConfiguration>(
                _paths.DiscordConfigurationPath,
                cancellationToken)
            .ConfigureAwait(false) ?? new DiscordConfiguration();

        // Schema version 1 documents with a valid prefix and poll interval are migrated to the
        // current command prefix and poll interval defaults.
        if (configuration.SchemaVersion == 1 &&
            configuration.CommandPrefix is { Length: >= 1 and <= 32 } prefix &&
            !prefix.Any(char.IsControl) &&
            configuration.PollIntervalSeconds is >= 5 and <= 300)
        {
            // The migrated values are not written back, so every load of such a document repeats
            // this. For example, "!bot" with 60 seconds loads as "!peldedex" with 5.
            configuration = configuration with
            {
                CommandPrefix = "!peldedex",
                PollIntervalSeconds = 5
            };
        }

        // Validation runs after migration, so migrated values are checked as well.
        return DiscordConfigurationValidator.NormalizeAndValidate(configuration);
    }

    /// <summary>Validates and atomically replaces Discord settings.</summary>
    public async Task<DiscordConfiguration> SaveAsync(
        DiscordConfiguration configuration,
        CancellationToken cancellationToken = default)
    {
        // No gate here. Concurrent saves are still serialized by the store's per-path lock, and
        // the last one wins.
        var normalized = DiscordConfigurationValidator.NormalizeAndValidate(configuration);
        await _json.WriteAsync(_paths.DiscordConfigurationPath, normalized, cancellationToken).ConfigureAwait(false);
        return normalized;
    }
}
