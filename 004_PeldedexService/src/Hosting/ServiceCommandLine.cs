/*
 * Parses the service's arguments into one of a few exclusive launch shapes: console-owner status
 * or game mode, the firewall broker with its authorization pipe, the temporary endpoint helper
 * with its lease pipe, or a plain run. Parse walks the list once and rejects unknown, repeated or
 * retired flags as it goes. It then checks the cross-flag rules in a fixed order and builds the
 * record. The two Selects methods only scan for a flag and validate nothing.
 */
namespace Peldedex.Service.Hosting;

internal sealed record ServiceCommandLine(
    string HomeDirectory,
    string? FirewallAuthorizationPipeName,
    string? TemporaryEndpointPipeName,
    bool FirewallBroker = false,
    ConsoleOwnerCommandMode ConsoleOwnerMode = ConsoleOwnerCommandMode.None,
    Guid? ConsoleOwnerAdmissionId = null)
{
    /// <summary>
    /// Matches the flag anywhere in the list, including a position that Parse would read as another
    /// flag's value.
    /// </summary>
    internal static bool SelectsConsoleOwnerStatus(IReadOnlyList<string> arguments)
        => arguments.Any(argument => argument is "--console-owner-status" or "--console-owner-status-check");
    internal static bool SelectsConsoleOwnerGame(IReadOnlyList<string> arguments)
        => arguments.Any(argument => argument == "--console-owner-game");
    public static ServiceCommandLine Parse(IReadOnlyList<string> arguments)
    {
        string? home = null;
        string? authorizationPipe = null;
        bool broker = false;
        bool temporaryEndpoint = false;
        string? leasePipe = null;
        ConsoleOwnerCommandMode consoleOwnerMode = ConsoleOwnerCommandMode.None;
        Guid? consoleOwnerAdmissionId = null;
        for (int index = 0; index < arguments.Count; index++)
        {
            switch (arguments[index])
            {
                case "--home":
                    if (home is not null)
                        throw new ArgumentException("--home may be supplied only once.");
                    // The pre-increment consumes the value: for ["--home", "C:\data"] index moves
                    // to 1 here, and the loop's own increment then moves it to 2, past the value;
                    // a trailing "--home" with nothing after it throws.
                    if (++index >= arguments.Count || string.IsNullOrWhiteSpace(arguments[index]))
                        throw new ArgumentException("--home requires a fully qualified directory.");
                    if (!Path.IsPathFullyQualified(arguments[index]))
                        throw new ArgumentException("--home requires a fully qualified directory.");
                    // GetFullPath normalizes a qualified path such as C:\a\..\b to C:\b; relative
                    // paths were already rejected above.
                    home = Path.GetFullPath(arguments[index]);
                    break;
                case "--apply-firewall":
                case "--apply-game-firewall":
                case "--remove-game-firewall":
                case "--remove-firewall":
                case "--profile-id":
                    // These retired flags always throw, even when mixed with otherwise valid
                    // arguments.
                    throw new ArgumentException("The legacy one-shot firewall command line is retired. Windows Firewall mutations require the authenticated Peldedex.Service broker.");
                case "--console-owner-status":
                case "--console-owner-status-check":
                    // Status, status-check and game share one mode slot, so any two of them
                    // together throw.
                    if (consoleOwnerMode != ConsoleOwnerCommandMode.None)
                        throw new ArgumentException("Only one console-owner status mode is accepted.");
                    consoleOwnerMode = arguments[index] == "--console-owner-status"
                        ? ConsoleOwnerCommandMode.Status
                        : ConsoleOwnerCommandMode.StatusCheck;
                    break;
                case "--console-owner-game":
                    if (consoleOwnerMode != ConsoleOwnerCommandMode.None)
                        throw new ArgumentException("Only one console-owner mode is accepted.");
                    consoleOwnerMode = ConsoleOwnerCommandMode.Game;
                    break;
                case "--console-admission":
                    // TryParseExact with "N" needs 32 hex digits and no hyphens. The round-trip
                    // comparison then rejects uppercase input, because ToString("N") yields
                    // lowercase: "ABCDEF…" parses but fails the match. Guid.Empty and a second
                    // occurrence of the flag are refused as well.
                    if (consoleOwnerAdmissionId is not null
                        || ++index >= arguments.Count
                        || !Guid.TryParseExact(arguments[index], "N", out Guid admissionId)
                        || admissionId == Guid.Empty
                        || admissionId.ToString("N") != arguments[index])
                        throw new ArgumentException("--console-admission requires one canonical nonempty GUID-N.");
                    consoleOwnerAdmissionId = admissionId;
                    break;
                case "--authorization-pipe":
                    if (authorizationPipe is not null || ++index >= arguments.Count || string.IsNullOrWhiteSpace(arguments[index]))
                        throw new ArgumentException("--authorization-pipe requires one fresh pipe name.");
                    // ValidateName's rules apply only after the repeat, missing and blank checks
                    // have passed.
                    Core.WindowsIntegration.ElevationAuthorizationPipe.ValidateName(arguments[index]);
                    authorizationPipe = arguments[index];
                    break;
                case "--firewall-broker":
                    if (broker)
                        throw new ArgumentException("--firewall-broker may be supplied only once.");
                    broker = true;
                    break;
                case "--temporary-endpoint-helper":
                    if (temporaryEndpoint)
                        throw new ArgumentException("--temporary-endpoint-helper may be supplied only once.");
                    temporaryEndpoint = true;
                    break;
                case "--lease-pipe":
                    if (leasePipe is not null || ++index >= arguments.Count || string.IsNullOrWhiteSpace(arguments[index]))
                        throw new ArgumentException("--lease-pipe requires one pipe name.");
                    leasePipe = arguments[index];
                    break;
                default:
                    throw new ArgumentException($"Unknown Peldedex.Service argument '{arguments[index]}'.");
            }
        }
        // A console-owner mode requires both --home and --console-admission, and forbids every
        // broker and helper flag.
        if (consoleOwnerMode != ConsoleOwnerCommandMode.None)
        {
            bool exclusivePrivilegedShape =
                home is null
                || consoleOwnerAdmissionId is null
                || broker
                || temporaryEndpoint
                || authorizationPipe is not null
                || leasePipe is not null;
            if (exclusivePrivilegedShape)
                throw new ArgumentException(consoleOwnerMode == ConsoleOwnerCommandMode.Game
                    ? "Console-owner game mode accepts only explicit --home and --console-admission."
                    : "Console-owner status modes accept only explicit --home and --console-admission.");
        }
        else if (consoleOwnerAdmissionId is not null)
        {
            // An admission id without a console-owner mode is an error; it is not silently
            // ignored.
            throw new ArgumentException("--console-admission is accepted only in a console-owner status mode.");
        }
        if (temporaryEndpoint)
        {
            // The helper needs --lease-pipe and excludes both broker flags; --home stays optional
            // here, unlike in console-owner modes.
            if (broker || authorizationPipe is not null || leasePipe is null)
                throw new ArgumentException("The temporary endpoint helper accepts only --lease-pipe and optional --home.");
        }
        else if (leasePipe is not null)
        {
            throw new ArgumentException("--lease-pipe is accepted only with --temporary-endpoint-helper.");
        }
        // The broker flag and the authorization pipe must appear together, and each check covers
        // one direction.
        if (!broker && authorizationPipe is not null)
            throw new ArgumentException("--authorization-pipe is accepted only with --firewall-broker.");
        if (broker && authorizationPipe is null)
            throw new ArgumentException("The firewall broker requires a fresh --authorization-pipe.");
        // The lease pipe is passed only for the helper; home is passed as parsed, so it is null
        // when --home was absent.
        return new ServiceCommandLine(
            home!,
            authorizationPipe,
            temporaryEndpoint ? leasePipe : null,
            broker,
            consoleOwnerMode,
            consoleOwnerAdmissionId);
    }
}
