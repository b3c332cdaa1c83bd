namespace Peldedex.Service.HostPower;

/// <summary>
/// A Windows power request that keeps the system out of idle sleep while held. Windows ties the
/// request to the thread that set it, so set and release run on one dedicated thread.
/// </summary>
internal sealed class WindowsStayAwakeRequest
{
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;

    private readonly object _sync = new();
    private Thread? _holder;
    private ManualResetEventSlim? _release;

    public bool IsHeld
    { get { lock (_sync) return _holder is not null; } }

    public void Set(bool hold)
    {
        lock (_sync)
        {
            if (hold == (_holder is not null)) return;
            if (!hold)
            {
                _release!.Set();
                _holder!.Join();
                _release.Dispose();
                _holder = null;
                _release = null;
                return;
            }

            var release = new ManualResetEventSlim(false);
            var held = new ManualResetEventSlim(false);
            var thread = new Thread(() =>
            {
                NativeMethods.SetThreadExecutionState(EsContinuous | EsSystemRequired);
                held.Set();
                release.Wait();
                NativeMethods.SetThreadExecutionState(EsContinuous);
            }) { IsBackground = true, Name = "Peldedex stay-awake" };
            thread.Start();
            held.Wait();
            held.Dispose();
            _holder = thread;
            _release = release;
        }
    }
}
