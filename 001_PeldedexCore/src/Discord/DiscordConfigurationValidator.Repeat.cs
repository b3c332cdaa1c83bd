namespace Peldedex.Core.Discord;
/// <summary>
/// Accepts only schema 1, the exact "!peldedex" prefix after trimming, a 5-second poll and a 20,
/// 40, 60 or 180-minute heartbeat; anything else throws rather than being corrected.
/// </summary>
public static class DiscordConfigurationValidator
{public static DiscordConfiguration NormalizeAndValidate(DiscordConfiguration configuration)
{ArgumentNullException.ThrowIfNull(configuration);string prefix=(configuration.CommandPrefix??string.Empty).Trim();if(configuration.SchemaVersion!=1||!string.Equals(prefix,"!peldedex",StringComparison.Ordinal)||configuration.PollIntervalSeconds!=5||configuration.RunningServerHeartbeatIntervalMinutes is not(20 or 40 or 60 or 180))throw new ArgumentException("The Discord configuration is invalid.",nameof(configuration));return configuration with{CommandPrefix=prefix};}
}
