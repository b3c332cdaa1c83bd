/*
 * Settings for polling a server's player roster, with a minimum interval in seconds between
 * queries.
 */
namespace Peldedex.Core.Packages;

public interface IGameAdapterRosterQuery
{
    string PasswordSettingId { get; }

    string RosterPointer { get; }

    string NamePointer { get; }

    string PresentPointer { get; }

    int MinimumIntervalSeconds { get; }
}
