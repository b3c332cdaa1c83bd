namespace Peldedex.Core.Packages;

public static class GameAdapterConnectionIdentifiers
{
    /// <summary>
    /// Any kind value outside the three handled ones throws instead of yielding an empty label.
    /// </summary>
    public static string Label(GameAdapterConnectionIdentifierKind kind) => kind switch
    {
        GameAdapterConnectionIdentifierKind.GameId => "Game ID",
        GameAdapterConnectionIdentifierKind.JoinCode => "Join code",
        GameAdapterConnectionIdentifierKind.InviteCode => "Invite code",
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>
    /// Whether an observed value is a complete identifier of the kind: a Game ID is 1 to 256
    /// characters with no control characters, a join code is six ASCII digits, and an invite code is
    /// 6 to 64 ASCII letters or digits.
    /// </summary>
    public static bool IsValid(GameAdapterConnectionIdentifierKind kind, string? value) =>
        value is not null && kind switch
        {
            GameAdapterConnectionIdentifierKind.GameId =>
                value.Length is > 0 and <= 256 && !value.Any(char.IsControl),
            GameAdapterConnectionIdentifierKind.JoinCode =>
                value.Length == 6 && value.All(char.IsAsciiDigit),
            GameAdapterConnectionIdentifierKind.InviteCode =>
                value.Length is >= 6 and <= 64 && value.All(char.IsAsciiLetterOrDigit),
            _ => false
        };
}
