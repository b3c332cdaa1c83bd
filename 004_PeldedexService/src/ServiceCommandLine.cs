/*
 * Turns the Service process's argument list into a ServiceCommandLine, which selects a plain run,
 * the firewall broker, the temporary endpoint helper or a console-owner mode. Parse makes one pass
 * over the arguments and consumes the value that follows each value-taking flag. During that pass
 * it rejects unknown flags, repeated flags and the retired firewall commands. It then checks flag
 * combinations so that each mode receives only its own options. The two Selects helpers scan the
 * raw arguments without parsing them or checking combinations.
 */
using System.Linq;
using Peldedex.Core.WindowsIntegration;

namespace Peldedex.Service
{
    /// <summary>
    /// The entire process-local launch contract. All inputs are discrete argv
    /// elements, never a single command string. Firewall mutation is not
    /// selectable here: hostile same-user preparation arguments can no longer
    /// turn the ordinary Service process into a security operator.
    /// </summary>
    internal sealed record ServiceCommandLine(
        string? HomeDirectory,
        string? FirewallAuthorizationPipeName,
        string? TemporaryEndpointPipeName,
        bool FirewallBroker = false,
        ConsoleOwnerCommandMode ConsoleOwnerMode = ConsoleOwnerCommandMode.None,
        System.Guid? ConsoleOwnerAdmissionId = null)
    {
        /// <summary>
        /// Matches either status spelling anywhere in the list, including in a value position such
        /// as right after --home, and does not validate the other arguments.
        /// </summary>
        internal static bool SelectsConsoleOwnerStatus(System.Collections.Generic.IReadOnlyList<string> arguments)
            => arguments.Any(argument => argument is "--console-owner-status" or "--console-owner-status-check");

        internal static bool SelectsConsoleOwnerGame(System.Collections.Generic.IReadOnlyList<string> arguments)
            => arguments.Any(argument => argument == "--console-owner-game");

        /// <summary>
        /// Throws ArgumentException at the first problem found; an empty list yields a plain run
        /// with every field null, false or None.
        /// </summary>
        public static ServiceCommandLine Parse(System.Collections.Generic.IReadOnlyList<string> arguments)
        {
            string? home = null;
            string? authorizationPipe = null;
            bool firewallBroker = false;
            bool temporaryEndpointHelper = false;
            string? leasePipe = null;
            var consoleOwnerMode = ConsoleOwnerCommandMode.None;
            System.Guid? consoleAdmissionId = null;

            for (int index = 0; index < arguments.Count; index++)
            {
                switch (arguments[index])
                {
                    case "--home":
                        if (home is not null)
                            throw new System.ArgumentException("--home may be supplied only once.");
                        // The pre-increment moves onto the value, and a missing, blank or relative
                        // value is rejected, so --home followed directly by another flag fails as
                        // not fully qualified. An accepted path is then normalized with
                        // GetFullPath.
                        if (++index >= arguments.Count || string.IsNullOrWhiteSpace(arguments[index]) || !System.IO.Path.IsPathFullyQualified(arguments[index]))
                            throw new System.ArgumentException("--home requires a fully qualified directory.");
                        home = System.IO.Path.GetFullPath(arguments[index]);
                        break;

                    // These old firewall flags fail here instead of reaching the unknown-argument
                    // case, so the message points callers to the broker.
                    case "--apply-firewall":
                    case "--apply-game-firewall":
                    case "--remove-game-firewall":
                    case "--remove-firewall":
                    case "--profile-id":
                        throw new System.ArgumentException(
                            "The legacy one-shot firewall command line is retired. Windows Firewall mutations require the authenticated Peldedex.Service broker.");

                    case "--authorization-pipe":
                        // Because of short-circuiting, the index advances only when no pipe was
                        // set yet; the name must also pass ElevationAuthorizationPipe.ValidateName
                        // before it is stored.
                        if (authorizationPipe is not null || ++index >= arguments.Count || string.IsNullOrWhiteSpace(arguments[index]))
                            throw new System.ArgumentException("--authorization-pipe requires one fresh pipe name.");
                        ElevationAuthorizationPipe.ValidateName(arguments[index]);
                        authorizationPipe = arguments[index];
                        break;

                    case "--console-owner-status":
                    case "--console-owner-status-check":
                        if (consoleOwnerMode is not ConsoleOwnerCommandMode.None)
                            throw new System.ArgumentException("Only one console-owner status mode is accepted.");
                        // The two status spellings and game mode share one slot, so any two
                        // console-owner flags in one argument list are rejected.
                        consoleOwnerMode = arguments[index] == "--console-owner-status"
                            ? ConsoleOwnerCommandMode.Status
                            : ConsoleOwnerCommandMode.StatusCheck;
                        break;

                    case "--console-owner-game":
                        if (consoleOwnerMode is not ConsoleOwnerCommandMode.None)
                            throw new System.ArgumentException("Only one console-owner mode is accepted.");
                        consoleOwnerMode = ConsoleOwnerCommandMode.Game;
                        break;

                    case "--console-admission":
                        // The value must be GUID-N digits, must not be all zeros, and must equal
                        // its own lowercase ToString("N") round trip, so an upper-case spelling
                        // parses but is still rejected.
                        if (consoleAdmissionId is not null
                            || ++index >= arguments.Count
                            || !System.Guid.TryParseExact(arguments[index], "N", out System.Guid parsedAdmissionId)
                            || parsedAdmissionId == System.Guid.Empty
                            || parsedAdmissionId.ToString("N") != arguments[index])
                            throw new System.ArgumentException("--console-admission requires one canonical nonempty GUID-N.");
                        consoleAdmissionId = parsedAdmissionId;
                        break;

                    case "--firewall-broker":
                        if (firewallBroker)
                            throw new System.ArgumentException("--firewall-broker may be supplied only once.");
                        firewallBroker = true;
                        break;

                    case "--temporary-endpoint-helper":
                        if (temporaryEndpointHelper)
                            throw new System.ArgumentException("--temporary-endpoint-helper may be supplied only once.");
                        temporaryEndpointHelper = true;
                        break;

                    case "--lease-pipe":
                        if (leasePipe is not null || ++index >= arguments.Count || string.IsNullOrWhiteSpace(arguments[index]))
                            throw new System.ArgumentException("--lease-pipe requires one pipe name.");
                        leasePipe = arguments[index];
                        break;

                    default:
                        throw new System.ArgumentException($"Unknown Peldedex.Service argument '{arguments[index]}'.");
                }
            }

            // Console-owner modes need both --home and --console-admission and exclude every
            // broker, helper and pipe option; outside those modes an admission id is refused.
            if (consoleOwnerMode is not ConsoleOwnerCommandMode.None)
            {
                if (home is null || consoleAdmissionId is null
                    || firewallBroker || temporaryEndpointHelper || authorizationPipe is not null || leasePipe is not null)
                    throw new System.ArgumentException(consoleOwnerMode is ConsoleOwnerCommandMode.Game
                        ? "Console-owner game mode accepts only explicit --home and --console-admission."
                        : "Console-owner status modes accept only explicit --home and --console-admission.");
            }
            else if (consoleAdmissionId is not null)
            {
                throw new System.ArgumentException("--console-admission is accepted only in a console-owner status mode.");
            }

            // The helper needs a lease pipe and excludes the broker and its authorization pipe,
            // while --home stays optional. A lease pipe given without the helper flag is refused.
            if (temporaryEndpointHelper)
            {
                if (authorizationPipe is not null || firewallBroker || leasePipe is null)
                    throw new System.ArgumentException("The temporary endpoint helper accepts only --lease-pipe and optional --home.");
            }
            else if (leasePipe is not null)
            {
                throw new System.ArgumentException("--lease-pipe is accepted only with --temporary-endpoint-helper.");
            }

            // Broker and authorization pipe must appear together; either one alone throws.
            if (!firewallBroker && authorizationPipe is not null)
                throw new System.ArgumentException("--authorization-pipe is accepted only with --firewall-broker.");
            if (firewallBroker && authorizationPipe is null)
                throw new System.ArgumentException("The firewall broker requires a fresh --authorization-pipe.");

            // The helper flag itself is not stored: a non-null TemporaryEndpointPipeName is what
            // marks helper mode, and the ternary keeps that field null whenever the flag is
            // absent.
            return new ServiceCommandLine(home, authorizationPipe, temporaryEndpointHelper ? leasePipe : null, firewallBroker, consoleOwnerMode, consoleAdmissionId);
        }
    }
}
