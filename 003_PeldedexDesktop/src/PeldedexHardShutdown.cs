/*
 * Reads a companion process's owning user SID and its parsed command-line arguments through native
 * calls, and checks them against a recorded companion identity before a hard shutdown is allowed.
 * IsAllowed joins the SID check, portable-root match, original-process match and argument shape
 * into one yes-or-no answer. ReadArguments asks for the required size first, then fetches the
 * counted string, checks its bounds inside the buffer, and splits it with CommandLineToArgvW. Both
 * readers throw rather than return partial data, and each native allocation is released in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using System.Runtime.InteropServices;
using System.Linq;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Desktop;

internal sealed record PeldedexHardShutdownResult(int StoppedCompanions, int UnconfirmedCompanions);

internal static class PeldedexHardShutdownTrust
{
    /// <summary>
    /// An empty current SID fails at once, so an unknown current user never matches an owner SID
    /// that is also empty; every remaining check must also pass.
    /// </summary>
    internal static bool IsAllowed(
        PeldedexCompanionProcessSnapshot snapshot,
        PeldedexCompanionIdentity identity,
        string root,
        string currentSid,
        string ownerSid,
        IReadOnlyList<string> arguments)
        => currentSid.Length > 0
        && ownerSid == currentSid
        && PeldedexCompanionTrust.PathsEqual(root, identity.PortableRoot)
        && PeldedexCompanionTrust.MatchesOriginalProcess(snapshot, identity)
        && IsOrdinaryRole(arguments, identity);

    /// <summary>
    /// Accepted shapes are [exe], [exe, --home, root] and, for Web only, [exe, --home, root,
    /// --loopback-only=true]. A Proxy with that fourth argument, or any other kind, returns false.
    /// </summary>
    internal static bool IsOrdinaryRole(IReadOnlyList<string> args, PeldedexCompanionIdentity identity)
    {
        if (identity.Kind is not (PeldedexCompanionKind.Web or PeldedexCompanionKind.Proxy)
            || args.Count == 0
            || !PeldedexCompanionTrust.PathsEqual(args[0], identity.ExecutablePath))
            return false;
        if (args.Count == 1)
            return true;
        return args.Count is 3 or 4
            && args[1] == "--home"
            && Path.IsPathFullyQualified(args[2])
            && PeldedexCompanionTrust.PathsEqual(args[2], identity.PortableRoot)
            && (args.Count == 3 || (identity.Kind == PeldedexCompanionKind.Web && args[3] == "--loopback-only=true"));
    }
}

internal static class PeldedexHardShutdownNative
{
    /// <summary>
    /// Mirrors the native counted Unicode string: Length is in bytes, so the character count is
    /// Length / 2.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct UnicodeString
    {
        internal ushort Length;
        internal ushort MaximumLength;
        internal IntPtr Buffer;
    }

    /// <summary>
    /// Opens the process token with query access, wraps it in a WindowsIdentity, and returns the
    /// user SID string, or null when the identity has no user. Failure to open the token throws
    /// with the Win32 error code.
    /// </summary>
    internal static string ReadOwnerSid(Process process)
    {
        const uint queryInformation = 0x0008;
        if (!NativeMethods.OpenProcessToken(process.SafeHandle, queryInformation, out SafeAccessTokenHandle token))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        using (token)
        using (var identity = new System.Security.Principal.WindowsIdentity(token.DangerousGetHandle()))
            return identity.User?.Value;
    }

    internal static string[] ReadArguments(Process process)
    {
        // The first call passes no buffer only to learn the required size in needed; its status is
        // not checked here.
        NativeMethods.NtQueryInformationProcess(
            process.SafeHandle,
            60,
            IntPtr.Zero,
            0,
            out uint needed);
        // The size must hold at least the header struct and stay within 128 KiB before anything is
        // allocated.
        if (needed < Marshal.SizeOf<UnicodeString>() || needed > 131_072)
            throw new InvalidDataException("Companion command-line inspection exceeded its bound.");
        IntPtr allocation = Marshal.AllocHGlobal(checked((int)needed));
        try
        {
            uint status = NativeMethods.NtQueryInformationProcess(
                process.SafeHandle,
                60,
                allocation,
                needed,
                out _);
            if (status != 0)
                throw new InvalidDataException("Companion role could not be verified.");
            UnicodeString value = Marshal.PtrToStructure<UnicodeString>(allocation);
            // Buffer must point back into the same allocation past the header. Example on 64-bit,
            // where the header is 16 bytes: needed 200, offset 16, Length 100 gives 116 ≤ 200 and
            // is accepted, while Length 190 gives 206 and is rejected.
            long offset = value.Buffer.ToInt64() - allocation.ToInt64();
            if (value.Length == 0
                || value.Length > 65_534
                || value.Length % 2 != 0
                || offset < Marshal.SizeOf<UnicodeString>()
                || offset + value.Length > needed)
                throw new InvalidDataException("Companion role buffer is invalid.");
            string commandLine = Marshal.PtrToStringUni(value.Buffer, value.Length / 2);
            // Splits the command line by Windows quoting rules; the returned pointer array is
            // freed with LocalFree in the inner finally.
            IntPtr native = NativeMethods.CommandLineToArgvW(commandLine, out int count);
            if (native == IntPtr.Zero)
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                // Only 1 to 16 arguments are accepted, which covers every shape IsOrdinaryRole
                // allows.
                if (count is < 1 or > 16)
                    throw new InvalidDataException("Companion role argument count is invalid.");
                // Reads each entry of the native pointer array at index * IntPtr.Size and copies
                // it into a managed string.
                return Enumerable.Range(0, count)
                    .Select(index => Marshal.PtrToStringUni(
                        Marshal.ReadIntPtr(native, index * IntPtr.Size)))
                    .ToArray();
            }
            finally { NativeMethods.LocalFree(native); }
        }
        finally { Marshal.FreeHGlobal(allocation); }
    }
}
