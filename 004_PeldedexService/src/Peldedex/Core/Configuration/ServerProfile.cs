using Peldedex.Core.Packages;

namespace Peldedex.Core.Configuration;

public sealed record ServerProfile
{
    public Guid Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public GamePackageDefinition Package { get; init; } = new();

    /// <summary>
    /// Empty means "follow the runtime copy that is currently in the shared
    /// steamcmd working directory".  A non-empty value pins this profile to a
    /// registered runtime workshop item.
    /// </summary>
    public RuntimeWorkshopSelection? SelectedRuntimeWorkshop { get; init; }

    public GameRuntimeContract Runtime { get; init; } = new();

    public bool AutoStart { get; init; }
}

public sealed record RuntimeWorkshopSelection
{
    public required string GameId { get; init; }

    public required ulong WorkshopItemId { get; init; }

    public required string Version { get; init; }
}
