/*
 * Declares the enums that describe a Discord chat command: what it does, which namespace it
 * targets, which package capability it needs, and whether it acts on the manager or on a game.
 */
namespace Peldedex.Discord;

public enum DiscordCommandKind
{
    Help = 0,
    Status = 1,
    Players = 2,
    Start = 3,
    Stop = 4,
    Restart = 5,
    Backup = 6,
    Update = 7,
    ManagerStatus = 8,
    ServerReport = 9,
    ScheduleOverride = 10,
    SleepStatus = 11,
    UpdateStatus = 12,
    /// <summary>
    /// Unknown is 13 but is not the highest value, because Mods and Wake follow it, so range checks
    /// cannot treat it as the last kind.
    /// </summary>
    Unknown = 13,
    Mods = 14,
    Wake = 15
}

public enum DiscordCommandNamespace
{
    Manager = 0,
    Icarus = 1,
    CoreKeeper = 2,
    Valheim = 3,
    WindRose = 4,
    Package = 5
}

public enum DiscordCommandRequirement
{
    None = 0,
    Backup = 1,
    Update = 2,
    Mods = 3
}

public enum DiscordCommandScope
{
    Manager = 0,
    Game = 1
}
