/*
 * Helpers for the main window that inspect the local host: where the Web executable lives, whether
 * a companion process is already running from a given path, whether the desktop runs elevated, the
 * LAN IPv4 address and which Windows Firewall profiles are active. Each member reads the host or a
 * passed-in profile and returns a value or throws. None of them changes shared state, and they
 * need no call order, apart from reading the window's _paths and _profileId fields.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using Peldedex.Core.Configuration;
using Peldedex.Core.Engines.Cs2;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;
using Peldedex.Core.Services;
using Peldedex.Desktop.ViewModels;

namespace Peldedex.Desktop;

public partial class MainWindow : Window
{
    private string FindWebExecutable()
    {
        // Checked in order: the published App\Web copy first, then build outputs with Release
        // ahead of Debug. The first path that exists wins, even if an older build sits at a later
        // path.
        string[] candidates =
        [
            Path.Combine(_paths.RootDirectory, "App", "Web", "Peldedex.Web.exe"),
            Path.Combine(_paths.RootDirectory, "src", "Peldedex.Web", "bin", "Release", "net10.0-windows", "Peldedex.Web.exe"),
            Path.Combine(_paths.RootDirectory, "src", "Peldedex.Web", "bin", "Release", "net10.0", "Peldedex.Web.exe"),
            Path.Combine(_paths.RootDirectory, "src", "Peldedex.Web", "bin", "Debug", "net10.0-windows", "Peldedex.Web.exe"),
            Path.Combine(_paths.RootDirectory, "src", "Peldedex.Web", "bin", "Debug", "net10.0", "Peldedex.Web.exe")
        ];
        return candidates.FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException("Peldedex.Web.exe was not found. Publish or build the Web project first.");
    }

    private static bool IsCompanionRunning(string expectedExecutable, string processName)
    {
        // Comparing normalized full paths ignoring case means a process with the same name
        // launched from another folder does not count as running.
        var expectedFullPath = Path.GetFullPath(expectedExecutable);

        foreach (var process in Process.GetProcessesByName(processName))
        {
            using (process)
            {
                try
                {
                    // Processes that exit or deny access while being queried throw and are
                    // skipped, so one bad process cannot stop the scan. An empty or whitespace
                    // path counts as no match.
                    var imagePath = ProcessImagePath.TryGet(process.Id);
                    if (!string.IsNullOrWhiteSpace(imagePath)
                        && string.Equals(Path.GetFullPath(imagePath), expectedFullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch (InvalidOperationException)
                {
                }
                catch (Win32Exception)
                {
                }
            }
        }

        return false;
    }

    private void EnsureProfileLoaded()
    {
        // Throws when no profile id is selected; otherwise it returns without further checks.
        var profileId = _profileId ?? throw new InvalidOperationException("No dedicated game server profile is currently selected.");
    }

    private static void EnsureUnelevatedDesktop()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        // Child processes started from an administrator session would inherit its token, so
        // starting elevated is refused before any companion launches.
        if (principal.IsInRole(WindowsBuiltInRole.Administrator))
        {
            throw new InvalidOperationException("Peldedex Desktop is elevated. Close it and run it normally so its Service, Web, and game companions cannot inherit an administrator token.");
        }
    }

    private static string GetLiteralFollowing(ServerProfile profile, string switchName)
    {
        // The loop stops one short of the end because a switch needs a following literal. A switch
        // that is the last argument, or whose next argument is not a literal, yields the empty
        // string.
        for (var i = 0; i < profile.Launch.Arguments.Count - 1; i++)
        {
            var current = profile.Launch.Arguments[i];
            var next = profile.Launch.Arguments[i + 1];
            if (current.Kind == LaunchArgumentKind.Literal
                && current.Value == switchName
                && next.Kind == LaunchArgumentKind.Literal)
            {
                return next.Value;
            }
        }

        return string.Empty;
    }

    private static bool CanModifyGame(ServerState state)
    {
        // Game files may only change while the server is fully stopped or has failed, not while it
        // is starting, running or stopping.
        return state is ServerState.Stopped or ServerState.Failed;
    }

    private static string GetVersion()
    {
        return Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unknown";
    }

    private static string? GetLanAddress()
    {
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces().Where(adapter =>
            adapter.OperationalStatus == OperationalStatus.Up
            && adapter.NetworkInterfaceType is not NetworkInterfaceType.Loopback and not NetworkInterfaceType.Tunnel))
        {
            var properties = adapter.GetIPProperties();
            // Only adapters with an IPv4 gateway count, so host-only or virtual adapters without
            // routing are passed over.
            var hasGateway = properties.GatewayAddresses.Any(gateway => gateway.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            if (!hasGateway)
            {
                continue;
            }

            // Returns the first non-loopback IPv4 address of the first qualifying adapter, in
            // enumeration order.
            var address = properties.UnicastAddresses
                .Select(unicast => unicast.Address)
                .FirstOrDefault(candidate => candidate.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(candidate));
            if (address is not null)
            {
                return address.ToString();
            }
        }

        return null;
    }

    private static ActiveFirewallProfile GetActiveFirewallProfile()
    {
        object? policy = null;
        try
        {
            var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            policy = type is null ? null : Activator.CreateInstance(type);
            if (policy is null)
            {
                return new ActiveFirewallProfile("Unknown", false);
            }

            // The property is read through late-bound COM, so no interop assembly is needed.
            var value = Convert.ToInt32(policy.GetType().InvokeMember(
                "CurrentProfileTypes",
                BindingFlags.GetProperty,
                null,
                policy,
                null));
            var activeProfiles = new List<string>();
            // Flags combine: a value of 6 gives "Private + Public" with the public flag set to
            // true.
            if ((value & 0x0001) != 0) activeProfiles.Add("Domain");
            if ((value & 0x0002) != 0) activeProfiles.Add("Private");
            if ((value & 0x0004) != 0) activeProfiles.Add("Public");

            return new ActiveFirewallProfile(
                activeProfiles.Count == 0 ? "Unknown" : string.Join(" + ", activeProfiles),
                (value & 0x0004) != 0);
        }
        catch
        {
            return new ActiveFirewallProfile("Unknown", false);
        }
        finally
        {
            // The COM object is released here even when the method returns early or fails.
            if (policy is not null && Marshal.IsComObject(policy))
            {
                Marshal.FinalReleaseComObject(policy);
            }
        }
    }
}
