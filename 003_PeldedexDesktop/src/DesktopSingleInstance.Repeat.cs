using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Peldedex.Desktop;

/// <summary>
/// Serializes practical Desktop ownership for one normalized portable root and
/// one Windows user. It is deliberately not a service or per-profile lock:
/// another root or Windows user uses a different name, and per-game mutation
/// locks still decide whether a mandatory game is busy.
/// </summary>
internal sealed class DesktopSingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activation;
    private RegisteredWaitHandle? _activationWait;
    private bool _ownsMutex;

    internal DesktopSingleInstance(string portableRoot)
    {
        // "C:\Games\" and "c:\games" normalize to the same name.
        var normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(portableRoot))
            .ToUpperInvariant();
        // SID plus newline plus normalized root. Case-insensitive lookup assumes
        // this suite uses Windows root comparison semantics.
        var user = WindowsIdentity.GetCurrent().User?.Value
            ?? throw new InvalidOperationException("The current Windows user could not be identified.");
        // The newline separates the SID from the root.
        var hashInput = user + "\n" + normalizedRoot;
        // Hashing gives a fixed 64-character hex name with none of the root's backslashes.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(hashInput)));
        var baseName = "Local\\Peldedex.Desktop.v1." + hash;
        // Not owned on creation; ownership is taken only in TryAcquireOrActivate.
        _mutex = new Mutex(initiallyOwned: false, baseName);
        try
        {
            // Auto-reset: each Set releases one wait, once.
            _activation = new EventWaitHandle(
                initialState: false,
                EventResetMode.AutoReset,
                baseName + ".Activate");
        }
        catch
        {
            // The mutex handle is closed if the event cannot be created.
            _mutex.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns true when this process owns the mutex, also on repeated calls.
    /// When another process owns it, that process is signalled to activate.
    /// </summary>
    internal bool TryAcquireOrActivate()
    {
        if (_ownsMutex)
        {
            return true;
        }

        try
        {
            // A zero timeout never blocks: ownership is taken now or not at all.
            _ownsMutex = _mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // Windows has granted this process ownership after its previous
            // owner died.
            _ownsMutex = true;
        }

        if (!_ownsMutex)
        {
            _activation.Set();
        }

        return _ownsMutex;
    }

    /// <summary>
    /// Requires ownership and allows a single registration.
    /// </summary>
    internal void ListenForActivation(Action activate)
    {
        if (!_ownsMutex)
        {
            throw new InvalidOperationException("Only the owning Desktop can receive activation.");
        }
        if (_activationWait is not null)
        {
            throw new InvalidOperationException("Activation is already registered.");
        }

        // Deliberately not tied to a window handle; the caller's handler
        // decides which window to raise.
        _activationWait = ThreadPool.RegisterWaitForSingleObject(
            _activation,
            (_, _) => activate(),
            state: null,
            millisecondsTimeOutInterval: Timeout.Infinite,
            executeOnlyOnce: false);
    }

    public void Dispose()
    {
        // Unregistered before the event is disposed, so no callback runs against a closed handle.
        _activationWait?.Unregister(null);
        _activationWait = null;
        if (_ownsMutex)
        {
            // ReleaseMutex must run on the thread that acquired the mutex.
            _mutex.ReleaseMutex();
            _ownsMutex = false;
        }

        _activation.Dispose();
        _mutex.Dispose();
    }
}
