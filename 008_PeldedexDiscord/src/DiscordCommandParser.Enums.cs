/*
 * Names the command namespaces and the command kinds that Discord commands are classified into.
 */
namespace Peldedex.Discord;

public enum DiscordCommandNamespace
{
    Manager, Icarus, CoreKeeper, Valheim, WindRose, Package
}
public enum DiscordCommandKind
{
    Help, Status, Players, Start, Stop, Restart, Backup, Update,
    ManagerStatus, ServerReport, ScheduleOverride, SleepStatus, UpdateStatus, Unknown
}
