namespace Peldedex.Core.Discord;

public static class DiscordConfigurationValidator
{
    public static DiscordConfiguration NormalizeAndValidate(DiscordConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var prefix = (configuration.CommandPrefix ?? string.Empty).Trim();
        // Only one exact shape passes: schema 1, the prefix "!peldedex" after trimming and matched
        // case-sensitively, a 5-second poll, and a heartbeat of 20, 40, 60 or 180 minutes.
        if (configuration.SchemaVersion != 1
            || !string.Equals(prefix, "!peldedex", StringComparison.Ordinal)
            || configuration.PollIntervalSeconds != 5
            || configuration.RunningServerHeartbeatIntervalMinutes is not (20 or 40 or 60 or 180))
        {
            throw new ArgumentException("The Discord configuration is invalid.", nameof(configuration));
        }

        // Only the trimmed prefix is written back; every other member is returned as given.
        return configuration with
        {
            CommandPrefix = prefix,
        };
    }
}
