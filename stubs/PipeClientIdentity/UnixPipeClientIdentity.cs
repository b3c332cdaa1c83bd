// Stand-in for Windows' kernel process identity on this machine (Linux). The Service's pipe
// checks each client by its process id, executable, start time and session, which Windows gives
// through GetNamedPipeClientProcessId, OpenProcess and ProcessIdToSessionId. Here the same facts
// come from the Unix domain socket under the pipe (SO_PEERCRED) and from /proc. The start used
// here hands these to PipeClientProcessIdentityReader through its internal constructor.
using System.ComponentModel;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Peldedex.Service.Hosting;

namespace Peldedex.Stubs;

internal static class UnixSocketPeer
{
    private const int SolSocket = 1;
    private const int SoPeerCred = 17;

    [StructLayout(LayoutKind.Sequential)]
    private struct UnixCredentials
    {
        public int ProcessId;
        public uint UserId;
        public uint GroupId;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int getsockopt(IntPtr socket, int level, int name, out UnixCredentials value, ref int length);

    /// <summary>
    /// The process id of the socket's peer as the kernel recorded it at connect time.
    /// </summary>
    internal static uint ReadProcessId(NamedPipeServerStream pipe)
    {
        int length = Marshal.SizeOf<UnixCredentials>();
        if (getsockopt(pipe.SafePipeHandle.DangerousGetHandle(), SolSocket, SoPeerCred, out var credentials, ref length) != 0)
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        return credentials.ProcessId > 0 ? (uint)credentials.ProcessId : 0;
    }
}

internal sealed class UnixKernelProcessIdentityReader : IKernelProcessIdentityReader
{
    public int GetCurrentSessionId() => ProcSession(Environment.ProcessId);

    public IKernelProcessIdentityHandle Open(uint processId)
    {
        if (!Directory.Exists($"/proc/{processId}"))
            throw new Win32Exception(3, $"Process {processId} does not exist.");
        return new UnixKernelProcessIdentityHandle(processId);
    }

    /// <summary>
    /// The login session, as Windows' session; a process outside any login session reads as 0,
    /// as Windows' services session does.
    /// </summary>
    internal static int ProcSession(long processId)
    {
        var text = File.ReadAllText($"/proc/{processId}/sessionid").Trim();
        return uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var session) && session <= int.MaxValue
            ? (int)session
            : 0;
    }
}

internal sealed class UnixKernelProcessIdentityHandle(uint processId) : IKernelProcessIdentityHandle
{
    [DllImport("libc")]
    private static extern long sysconf(int name);

    private const int ScClockTicks = 2;

    public KernelProcessIdentitySnapshot ReadIdentity()
    {
        var stat = File.ReadAllText($"/proc/{processId}/stat");
        // The command name may hold spaces and parentheses, so fields are counted after its last ')'.
        var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
        bool running = fields[0] != "Z" && fields[0] != "X";
        long startTicks = long.Parse(fields[19], CultureInfo.InvariantCulture);
        var executable = new FileInfo($"/proc/{processId}/exe").LinkTarget ?? string.Empty;
        var started = BootTimeUtc().AddSeconds((double)startTicks / sysconf(ScClockTicks));
        return new KernelProcessIdentitySnapshot(
            processId,
            started.ToFileTimeUtc(),
            UnixKernelProcessIdentityReader.ProcSession(processId),
            executable,
            running && Directory.Exists($"/proc/{processId}"));
    }

    public void Dispose()
    {
    }

    private static DateTime BootTimeUtc()
    {
        var line = File.ReadLines("/proc/stat").First(text => text.StartsWith("btime ", StringComparison.Ordinal));
        return DateTime.UnixEpoch.AddSeconds(long.Parse(line[6..].Trim(), CultureInfo.InvariantCulture));
    }
}
