namespace Peldedex.Desktop;

/// <summary>Reads the full executable path of a running process.</summary>
internal static class ProcessImagePath
{
    private const uint QueryLimitedInformation = 0x1000;

    /// <summary>
    /// Null when the process has exited or Windows refuses the query.
    /// </summary>
    internal static string? TryGet(int processId)
    {
        using var process = NativeMethods.OpenProcess(QueryLimitedInformation, false, processId);
        if (process.IsInvalid)
            return null;
        var buffer = new char[32_768];
        var size = (uint)buffer.Length;
        return NativeMethods.QueryFullProcessImageName(process, 0, buffer, ref size)
            ? new string(buffer, 0, (int)size)
            : null;
    }
}
