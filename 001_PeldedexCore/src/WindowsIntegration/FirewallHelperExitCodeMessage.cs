namespace Peldedex.Core.WindowsIntegration;

/// <summary>
/// Converts least-privileged helper diagnostics into safe text that can be displayed in the Windows UI.
/// </summary>
public static class FirewallHelperExitCodeMessage
{
    /// <summary>
    /// Formats a firewall helper exit code as display-safe text.
    /// </summary>
    /// <param name="exitCode">The helper's declared diagnostic exit code.</param>
    /// <returns>A concise diagnostic that contains no executable path, manifest path, or log path.</returns>
    public static string Format(int exitCode)
    {
        // Unlisted codes fall through to a generic message, so any helper code yields text that
        // contains no path and never reports firewall success. The specific mapping for
        // -1073741510 must stay above the discard arm, which would otherwise swallow it.
        return exitCode switch
        {
            10 => "Windows Firewall integration is available only on Windows.",
            2 =>
                "Another Peldedex Service instance already owns this portable installation. Close the duplicate instance and try again.",
            -1073741510 =>
                "The authorized Windows Firewall helper was interrupted before it completed. Verify that no Windows approval prompt remains open, then try again.",
            11 => "Peldedex refused an unsafe elevated long-running service. Start Peldedex normally and approve only its one-time Windows Firewall prompt.",
            20 => "The authorized Windows Firewall change did not complete. Wait until the game tile reports Installed, then try again. If it still fails, review the local Peldedex Service log for the policy or executable validation error.",
            21 => "The temporary external-access firewall check did not complete. No open-port result was assumed; retry after the game and any installation have stopped.",
            _ => "The authorized Windows Firewall helper did not complete successfully. No firewall success was assumed; review the local Peldedex Service log and try again."
        };
    }
}
