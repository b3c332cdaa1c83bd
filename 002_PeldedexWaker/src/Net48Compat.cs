#if NETFRAMEWORK
// Compiled only into the net48 build (the one that runs under Mono, README): the three members the
// Waker and its linked Core files call that .NET Framework 4.8 lacks and no served package brings.
// In the global namespace, so the linked Core files see them too.
internal static class Net48Compat
{
    extension(Convert)
    {
        public static string ToBase64String(ReadOnlySpan<byte> bytes) => Convert.ToBase64String(bytes.ToArray());
    }

    extension(Array)
    {
        public static void Fill<T>(T[] array, T value, int startIndex, int count)
        {
            for (var i = startIndex; i < startIndex + count; i++)
            {
                array[i] = value;
            }
        }
    }
}

// Has the two properties WakerService sets (UseProxy, AllowAutoRedirect).
internal sealed class SocketsHttpHandler : HttpClientHandler;
#endif
