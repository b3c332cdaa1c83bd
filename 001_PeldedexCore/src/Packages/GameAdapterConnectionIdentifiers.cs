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
}
