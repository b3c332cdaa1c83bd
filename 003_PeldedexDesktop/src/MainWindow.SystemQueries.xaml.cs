/*
 * Locates the Service and Web companion executables and queries the host for state the desktop
 * needs: whether a companion is already running from a given path, whether the process is
 * elevated, the assembly version, a LAN IPv4 address and the active Windows Firewall profiles.
 * Only the two finders read shared state (_paths.RootDirectory), and the methods can be called in
 * any order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;

namespace Peldedex.Desktop;

public partial class MainWindow : Window, IDesktopShell, IPeldedexUpdateHandoff, IGameServersHost, IServerPageHost, IOperationsCenterHost, IServerTemplateHost
{
    private string FindServiceExecutable()
    {
        // The order sets precedence: the published App folder wins over Release output, which wins
        // over Debug output.
        var candidates = new[]
        {
            Path.Combine(_paths.RootDirectory, "App", "Service", "Peldedex.Service.exe"),
            Path.Combine(_paths.RootDirectory, "src", "Peldedex.Service", "bin", "Release", "net10.0-windows", "Peldedex.Service.exe"),
            Path.Combine(_paths.RootDirectory, "src", "Peldedex.Service", "bin", "Debug", "net10.0-windows", "Peldedex.Service.exe")
        };

        // Throwing here means callers always receive a path that existed at the time of the check.
        return candidates.FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException("Peldedex.Service.exe was not found. Publish or build the Service project first.");
    }

    private string FindWebExecutable()
    {
        // Same precedence as the Service lookup, but each configuration tries the net10.0-windows
        // folder before the plain net10.0 folder.
        var candidates = new[]
        {
            Path.Combine(_paths.RootDirectory, "App", "Web", "Peldedex.Web.exe"),
            Path.Combine(_paths.RootDirectory, "src", "Peldedex.Web", "bin", "Release", "net10.0-windows", "Peldedex.Web.exe"),
            Path.Combine(_paths.RootDirectory, "src", "Peldedex.Web", "bin", "Release", "net10.0", "Peldedex.Web.exe"),
            Path.Combine(_paths.RootDirectory, "src", "Peldedex.Web", "bin", "Debug", "net10.0-windows", "Peldedex.Web.exe"),
            Path.Combine(_paths.RootDirectory, "src", "Peldedex.Web", "bin", "Debug", "net10.0", "Peldedex.Web.exe")
        };

        return candidates.FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException("Peldedex.Web.exe was not found. Publish or build the Web project first.");
    }

    private static bool IsCompanionRunning(string expectedExecutable, string processName)
    {
        var expected = Path.GetFullPath(expectedExecutable);
        // Matching by name alone could pick up an unrelated process with the same name. Comparing
        // full image paths case-insensitively confirms it is this exact copy, so a running Debug
        // build does not count when the expected path is under App\Web.
        foreach (var process in Process.GetProcessesByName(processName))
        {
            // Each process handle is disposed at the end of its own iteration.
            using var owned = process;
            // A process can exit or refuse queries between enumeration and inspection; that throws
            // InvalidOperationException or Win32Exception, and the process is then treated as not
            // matching.
            try
            {
                if (owned.HasExited)
                {
                    continue;
                }

                // An empty or whitespace result counts as no match and does not end the search.
                var actual = ProcessImagePath.TryGet(owned.Id);
                if (!string.IsNullOrWhiteSpace(actual) &&
                    string.Equals(Path.GetFullPath(actual), expected, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
            {
            }
        }

        return false;
    }

    private static void EnsureUnelevatedDesktop()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        // Nothing happens for a non-administrator; an administrator token makes the method throw
        // and stops the caller.
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
        {
            return;
        }

        throw new InvalidOperationException(
            "Peldedex Desktop is elevated. Close it and run it normally so its Service, Web, and game companions cannot inherit an administrator token.");
    }

    private static string GetVersion()
    {
        return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unknown";
    }

    internal static string? GetLanAddress()
    {
        // Adapters are scanned in enumeration order, and only those that are up and are neither
        // loopback nor tunnel are considered.
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces().Where(adapter =>
                     adapter.OperationalStatus == OperationalStatus.Up &&
                     adapter.NetworkInterfaceType is not NetworkInterfaceType.Loopback and not NetworkInterfaceType.Tunnel))
        {
            var properties = adapter.GetIPProperties();
            // An adapter without an IPv4 gateway is skipped even if it has an IPv4 address.
            var hasGateway = properties.GatewayAddresses.Any(gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork);
            if (!hasGateway)
            {
                continue;
            }

            var address = properties.UnicastAddresses
                .Select(unicast => unicast.Address)
                .FirstOrDefault(candidate => candidate.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(candidate));
            if (address is not null)
            {
                return address.ToString();
            }
        }

        return null;
    }

    private static ActiveFirewallProfile GetActiveFirewallProfile()
    {
        // Declared outside the try so that finally can release it on every path.
        object? policy = null;
        try
        {
            var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            policy = type is null ? null : Activator.CreateInstance(type);
            if (policy is null)
            {
                return new ActiveFirewallProfile("Unknown", false);
            }

            // CurrentProfileTypes is read through late binding as a bitmask, where bits 1, 2 and 4
            // give Domain, Private and Public. For example, 6 yields "Private + Public" with the
            // flag set to true.
            var active = Convert.ToInt32(policy.GetType().InvokeMember(
                "CurrentProfileTypes",
                System.Reflection.BindingFlags.GetProperty,
                null,
                policy,
                null));
            var labels = new List<string>();
            if ((active & 1) != 0)
            {
                labels.Add("Domain");
            }

            if ((active & 2) != 0)
            {
                labels.Add("Private");
            }

            if ((active & 4) != 0)
            {
                labels.Add("Public");
            }

            // The second argument is true whenever the Public bit is set, even when other profiles
            // are also active.
            return new ActiveFirewallProfile(labels.Count == 0 ? "Unknown" : string.Join(" + ", labels), (active & 4) != 0);
        }
        catch
        {
            // Any failure, including a missing ProgID or a failed reflection call, yields
            // "Unknown" and false.
            return new ActiveFirewallProfile("Unknown", false);
        }
        finally
        {
            if (policy is not null && Marshal.IsComObject(policy))
            {
                Marshal.FinalReleaseComObject(policy);
            }
        }
    }
}
