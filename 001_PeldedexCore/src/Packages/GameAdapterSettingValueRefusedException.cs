namespace Peldedex.Core.Packages;

/// <summary>
/// A saved setting value that its package's current rules refuse; the message names each refused
/// setting so the user knows which ones to change before the server starts.
/// </summary>
public sealed class GameAdapterSettingValueRefusedException : Exception
{
    public static string CreateMessage(IReadOnlyList<GameAdapterSettingDefinition> refused)
    {
        ArgumentNullException.ThrowIfNull(refused);
        return "These saved settings are not accepted by the game package any more: "
            + string.Join(", ", refused.Select(static definition => definition.DisplayName))
            + ". Change them in the server settings before starting the server.";
    }

    /// <summary>
    /// True when the setting offers a fixed list of choices, so the refusal means the saved value
    /// is not one of them.
    /// </summary>
    public static bool IsChoiceRefusal(GameAdapterSettingDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        return definition.Kind == GameAdapterSettingKind.Text
            && definition.CharacterPolicy != GameAdapterCharacterPolicy.MapList
            && definition.Choices is { Count: > 0 };
    }
}
