using Peldedex.Core.Packages;

namespace Peldedex.Service.GameAdapters;

/// <summary>
/// Projects the world name a package takes from one of its settings: the stored value when it is
/// not blank, otherwise the package's empty-world label (null when none is declared).
/// </summary>
internal static class GameAdapterWorldNameSetting
{
    internal static string? Project(GameAdapterPlayerDefinition players, IReadOnlyDictionary<string, string> gameSettings)
    {
        ArgumentNullException.ThrowIfNull(players);
        ArgumentNullException.ThrowIfNull(gameSettings);
        if (players.WorldNameSettingId is { } settingId
            && gameSettings.TryGetValue(settingId, out var value)
            && !string.IsNullOrWhiteSpace(value))
        {
            return value.Trim();
        }
        return players.WorldPresentation?.EmptyLabel;
    }
}
