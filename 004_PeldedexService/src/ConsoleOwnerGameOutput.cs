/*
 * Gathers output into a fixed buffer of at most 256 KiB and drops any excess, marking the result
 * as truncated. ObserveRead is called once per read and returns null while reading goes on. It
 * returns the finished output when the read fails or reports more bytes than the buffer holds.
 */
namespace Peldedex.Service;

internal sealed record ConsoleOwnerGameOutput(byte[] Bytes, bool Truncated, int? NativeError);

internal sealed class ConsoleOwnerGameOutputCollector
{
    internal const int MaximumBytes = 256 * 1024;
    private readonly byte[] _bytes = new byte[MaximumBytes];
    private int _used;
    private bool _truncated;

    internal void Append(ReadOnlySpan<byte> value)
    {
        // For example, with 262000 bytes used and 500 incoming, only 144 are copied and truncation
        // is set.
        int count = Math.Min(value.Length, MaximumBytes - _used);
        value[..count].CopyTo(_bytes.AsSpan(_used));
        _used += count;
        if (count != value.Length)
        {
            _truncated = true;
        }
    }

    /// <summary>
    /// Copies only the used bytes.
    /// </summary>
    internal ConsoleOwnerGameOutput Complete(int? nativeError) =>
        new(_bytes.AsSpan(0, _used).ToArray(), _truncated, nativeError);

    internal ConsoleOwnerGameOutput? ObserveRead(bool success, uint count, ReadOnlySpan<byte> buffer, int error)
    {
        if (!success)
        {
            // A broken pipe (109) is the normal end of output.
            return Complete(error != 109 ? error : null);
        }

        if (count > buffer.Length)
        {
            // Invalid data (13).
            return Complete(13);
        }

        // The cast cannot overflow because count is at most buffer.Length.
        Append(buffer[..checked((int)count)]);
        return null;
    }
}
