/*
 * Two constant notices, one for going to sleep with nobody playing and one for waking. The + joins
 * are folded at compile time.
 */
namespace Peldedex.Service.HostPower;

internal static class EmptySleepText
{
    internal const string SleepingNotice =
        "Nobody is playing, so this PC is going to sleep. Its servers were saved, stopped and "
        + "backed up. To wake it, use the Remote Portal or type !wake in Discord.";

    internal const string AwakeNotice =
        "This PC is awake again. Peldedex is checking for game updates and restarting the servers "
        + "that were running.";
}
