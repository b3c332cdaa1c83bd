using System.Globalization;
using System.Text;

namespace Peldedex.Service.SteamCmd;

/// <summary>
/// Asks Steam for an app's current info through the portable SteamCMD, anonymously, and returns
/// everything SteamCMD printed; the update check reads the public build from it.
/// </summary>
internal sealed class SystemSteamAppInfoReader(ISteamCmdProcessRunner runner) : ISteamAppInfoReader
{
    public async Task<string> ReadAppInfoAsync(
        string steamCmdExecutable,
        string workingDirectory,
        uint appId,
        Action<string>? line,
        CancellationToken cancellationToken)
    {
        var plan = new SteamCmdInstallPlan(
            steamCmdExecutable,
            workingDirectory,
            ["+login", "anonymous", "+app_info_update", "1", "+app_info_print", appId.ToString(CultureInfo.InvariantCulture), "+quit"]);
        var output = new StringBuilder();
        var exitCode = await runner.RunAsync(plan, text =>
        {
            output.AppendLine(text);
            line?.Invoke(text);
            return Task.CompletedTask;
        }, cancellationToken).ConfigureAwait(false);
        if (exitCode != 0)
        {
            throw new InvalidOperationException(
                "SteamCMD stopped with exit code " + exitCode.ToString(CultureInfo.InvariantCulture) + " while reading Steam's app info.");
        }
        return output.ToString();
    }
}
