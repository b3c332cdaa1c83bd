/*
 * Lets one Desktop process per Windows user and portable root own a named mutex, while later
 * launches signal that owner through a paired auto-reset event. The constructor derives both names
 * from one hash. TryAcquireOrActivate either takes ownership or signals the owner, and only the
 * owner may then call ListenForActivation. Dispose unregisters the wait and releases ownership
 * before closing both handles.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace Peldedex.Desktop;

/// <summary>Creates a deterministic, current-user Local namespace for this portable Desktop copy.</summary>
internal sealed class DesktopSingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activation;
    private RegisteredWaitHandle? _activationWait;
    private bool _ownsMutex;

    internal DesktopSingleInstance(string portableRoot)
    {
        // Full path, no trailing separator, upper-cased, so C:\Games\ and c:\games name the same
        // instance.
        var portableIdentity = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(portableRoot)).ToUpperInvariant();
        var sid = WindowsIdentity.GetCurrent().User?.Value ?? throw new InvalidOperationException("The current Windows user could not be identified.");
        // Hashing gives a fixed-length name free of path characters; the newline separates the SID
        // from the root.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sid + "\n" + portableIdentity)));
        var baseName = "Local\\Peldedex.Desktop.v1." + digest;
        _mutex = new Mutex(false, baseName);
        try { _activation = new EventWaitHandle(false, EventResetMode.AutoReset, baseName + ".Activate"); }
        catch { _mutex.Dispose(); throw; }
    }

    /// <summary>Returns true for the live owner; false after signalling that owner to bring itself forward.</summary>
    internal bool TryAcquireOrActivate()
    {
        if (_ownsMutex) return true;
        // A zero timeout tests ownership without blocking; an abandoned mutex still grants it.
        try { _ownsMutex = _mutex.WaitOne(0); }
        catch (AbandonedMutexException) { _ownsMutex = true; }
        if (!_ownsMutex) _activation.Set();
        return _ownsMutex;
    }

    /// <summary>Invokes the supplied action on a thread-pool completion whenever another launch requests activation.</summary>
    internal void ListenForActivation(Action activate)
    {
        if (!_ownsMutex) throw new InvalidOperationException("Only the owning Desktop can receive activation.");
        if (_activationWait is not null) throw new InvalidOperationException("Activation is already registered.");
        _activationWait = ThreadPool.RegisterWaitForSingleObject(_activation, (_, _) => activate(), null, Timeout.Infinite, false);
    }

    public void Dispose()
    {
        _activationWait?.Unregister(null);
        _activationWait = null;
        if (_ownsMutex) { _mutex.ReleaseMutex(); _ownsMutex = false; }
        _activation.Dispose();
        _mutex.Dispose();
    }
}
