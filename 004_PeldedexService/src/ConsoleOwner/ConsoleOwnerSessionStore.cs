/*
 * Keeps one signed receipt per console-owner session on disk, under a per-profile directory that
 * may hold only a .lease file and one session directory. Each public operation first checks that
 * the binding belongs to this root and the current Windows user, then takes the profile lease. It
 * reads the receipt through ReadUnderLease, which decrypts the per-session key with DPAPI and
 * verifies the receipt's HMAC. TryCreate writes revision 1. TryChange is the shared path for every
 * later edit: it requires the caller's expected revision, increments it, re-signs, refuses changes
 * to fixed fields, and commits by an atomic replace followed by a re-read.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Peldedex.Core.Paths;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service.ConsoleOwner;

internal sealed class ConsoleOwnerSessionStore
{
    /// <summary>
    /// Upper size bound for a receipt, applied both when reading it and when writing a new one.
    /// </summary>
    private const int ReceiptMaximumBytes = 65_536;
    /// <summary>
    /// MoveFileEx flags used for the commit: replace the existing receipt, and return only after
    /// the move has been flushed to disk.
    /// </summary>
    private const uint MoveFileReplaceExisting = 0x1;
    private const uint MoveFileWriteThrough = 0x8;
    /// <summary>
    /// Domain-separation label, including its trailing NUL, that is placed ahead of the JSON
    /// payload in every receipt HMAC input.
    /// </summary>
    private static readonly byte[] ReceiptDomain = "Peldedex.ConsoleOwner.Receipt.v1\0"u8.ToArray();
    private readonly PeldedexPaths _paths;
    /// <summary>
    /// SID of the process account, captured once. Bindings must carry this value, and file ACLs are
    /// checked against it.
    /// </summary>
    private readonly System.Security.Principal.SecurityIdentifier _sid;
    private readonly ConsoleOwnerPrivateFiles _files;

    internal string SessionsRoot { get; }

    internal ConsoleOwnerSessionStore(PeldedexPaths paths)
    {
        // Windows-only because the store depends on DPAPI, Windows ACLs and MoveFileEx.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        _paths = paths;
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        _sid = identity.User ?? throw new InvalidDataException("Console-owner Windows identity unavailable.");
        _files = new ConsoleOwnerPrivateFiles(paths);
        SessionsRoot = Path.Combine(paths.RuntimeDirectory, "ConsoleOwners", "Sessions");
    }

    /// <summary>
    /// Returns false when the profile lease is busy or the profile already contains a session
    /// directory, so a profile holds one session at a time. Otherwise it writes a revision-1
    /// receipt in StatusOnly phase with no control peer and no stop.
    /// </summary>
    internal bool TryCreate(ConsoleOwnerBinding binding, ConsoleOwnerProcessIdentity owner)
    {
        ValidateLocal(binding);
        ConsoleOwnerJson.Validate(owner);
        EnsureTree();
        string profile = ProfilePath(binding.ProfileId);
        EnsurePrivateDirectory(profile);
        using var lease = TryLease(profile);
        if (lease is null) return false;
        ValidateProfileEntries(profile);
        // Any existing directory means the profile is already taken, even one for this same
        // session id.
        if (Directory.EnumerateDirectories(profile).Any()) return false;
        string sessionPath = SessionPath(binding);
        EnsurePrivateDirectory(sessionPath);
        // Fresh 32-byte HMAC key for this session. Only its DPAPI-protected form is stored, tied
        // to the current user and to the binding through Entropy, and the plain copy is zeroed in
        // finally.
        byte[] key = RandomNumberGenerator.GetBytes(32);
        try
        {
            string protectedKey = Convert.ToBase64String(ProtectedData.Protect(key, Entropy(binding), DataProtectionScope.CurrentUser));
            // Mac starts empty because Sign computes it over the receipt with Mac cleared.
            ConsoleOwnerReceipt receipt = new(1, 1, binding, owner, ConsoleOwnerPhase.StatusOnly, null, null, ConsoleOwnerHoldReason.None, protectedKey, "");
            receipt = Sign(receipt, key);
            ConsoleOwnerJson.Validate(receipt);
            WriteNew(Path.Combine(sessionPath, "receipt.json"), ConsoleOwnerJson.Write(receipt));
            return true;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Returns only the receipt; disposing the SessionKey zeroes the decrypted key before
    /// returning. Unlike TryChange, a busy lease throws here instead of returning false.
    /// </summary>
    internal ConsoleOwnerReceipt Read(ConsoleOwnerBinding binding)
    {
        ValidateLocal(binding);
        string profile = ProfilePath(binding.ProfileId);
        RequirePrivateDirectory(profile);
        using var lease = TryLease(profile) ?? throw new IOException("Console-owner profile admission is busy.");
        using SessionKey key = ReadUnderLease(binding);
        return key.Receipt;
    }

    /// <summary>
    /// The caller owns the returned SessionKey and must dispose it to zero the key. The lease is
    /// released on return, so the receipt it holds can be overtaken by a later change.
    /// </summary>
    internal SessionKey OpenSessionKey(ConsoleOwnerBinding binding)
    {
        ValidateLocal(binding);
        string profile = ProfilePath(binding.ProfileId);
        RequirePrivateDirectory(profile);
        using var lease = TryLease(profile) ?? throw new IOException("Console-owner profile admission is busy.");
        return ReadUnderLease(binding);
    }

    internal bool TryBindControlPeer(
        ConsoleOwnerBinding binding,
        long expectedRevision,
        ConsoleOwnerProcessIdentity peer,
        ConsoleOwnerPeerLease? priorPeer = null)
    {
        ConsoleOwnerJson.Validate(peer);
        // Rebinding the same peer passes and still bumps the revision. Replacing a different peer
        // needs a priorPeer lease on that exact existing identity whose ProveExited returns true.
        // Otherwise the exception escapes TryChange before anything is written.
        return TryChange(binding, expectedRevision, receipt =>
        {
            if (receipt.ControlPeer is { } existingPeer && existingPeer != peer)
            {
                if (priorPeer is null
                    || priorPeer.Identity != existingPeer
                    || !priorPeer.ProveExited())
                {
                    throw new UnauthorizedAccessException(
                        "Console-owner replacement requires the exact retained prior peer's positive exit.");
                }
            }

            return receipt with { ControlPeer = peer };
        });
    }

    internal bool TryReserveStop(ConsoleOwnerBinding binding, long expectedRevision, ConsoleOwnerStopReservation reservation)
    {
        // A stop can be reserved only once, and only while the phase is still StatusOnly.
        // Returning null makes TryChange report false without writing.
        return TryChange(binding, expectedRevision, receipt =>
            receipt.Stop is not null || receipt.Phase != ConsoleOwnerPhase.StatusOnly
                ? null
                : receipt with { Stop = reservation });
    }

    internal bool TryAdvanceStopHighWater(
        ConsoleOwnerBinding binding,
        long expectedRevision,
        Guid requestId,
        ulong milliseconds)
    {
        // Example with deadline 5000 and high water 1200. Passing 1500 records a new high water of
        // 1500. Passing 1000 moves the receipt to Held with CounterRegressed. Passing 5000 or more
        // throws. A different request id, or an already Held receipt, returns false.
        return TryChange(binding, expectedRevision, receipt =>
        {
            if (receipt.Stop is not { } reservation || reservation.RequestId != requestId
                || receipt.Phase == ConsoleOwnerPhase.Held) return null;
            if (milliseconds >= reservation.DeadlineMilliseconds)
                throw new TimeoutException("Original console-owner stop deadline expired.");
            return milliseconds >= reservation.HighWaterMilliseconds
                ? receipt with { Stop = reservation with { HighWaterMilliseconds = milliseconds } }
                : receipt with { Phase = ConsoleOwnerPhase.Held, HoldReason = ConsoleOwnerHoldReason.CounterRegressed };
        });
    }

    /// <summary>
    /// Optimistic update. It returns false when the lease is busy, the stored revision differs from
    /// expectedRevision, or change returns null. Exceptions from change, from the immutability
    /// check or from the commit propagate. On success the stored revision is expectedRevision + 1,
    /// so 4 becomes 5.
    /// </summary>
    private bool TryChange(
        ConsoleOwnerBinding binding,
        long expectedRevision,
        Func<ConsoleOwnerReceipt, ConsoleOwnerReceipt?> change)
    {
        ValidateLocal(binding);
        string profile = ProfilePath(binding.ProfileId);
        RequirePrivateDirectory(profile);
        using var lease = TryLease(profile);
        if (lease is null) return false;
        using SessionKey key = ReadUnderLease(binding);
        ConsoleOwnerReceipt current = key.Receipt;
        if (current.Revision != expectedRevision) return false;
        ConsoleOwnerReceipt? changed = change(current);
        if (changed is null) return false;
        // Revision is set before signing so the MAC covers the new value; checked throws on long
        // overflow.
        changed = Sign(changed with { Revision = checked(current.Revision + 1), Mac = "" }, key.Key);
        ConsoleOwnerJson.Validate(changed);
        // Binding, owner and protected key must stay fixed, and Held is terminal. Once a stop
        // exists, its id, epoch, admission time and deadline are frozen, and its high water may
        // only stay the same or rise.
        bool immutableChanged = changed.Binding != current.Binding
            || changed.Owner != current.Owner
            || changed.ProtectedSessionKey != current.ProtectedSessionKey
            || (current.Phase == ConsoleOwnerPhase.Held && changed.Phase != ConsoleOwnerPhase.Held)
            || (current.Stop is { } currentStop
                && (changed.Stop is not { } changedStop
                    || currentStop.RequestId != changedStop.RequestId
                    || currentStop.OwnerEpoch != changedStop.OwnerEpoch
                    || currentStop.AdmittedMilliseconds != changedStop.AdmittedMilliseconds
                    || currentStop.DeadlineMilliseconds != changedStop.DeadlineMilliseconds
                    || changedStop.HighWaterMilliseconds < currentStop.HighWaterMilliseconds));
        if (immutableChanged) throw new InvalidDataException("Console-owner immutable reservation changed.");
        string sessionPath = SessionPath(binding);
        string finalPath = Path.Combine(sessionPath, "receipt.json");
        // The new receipt is written to a uniquely named sibling first so the live file is
        // replaced by a single rename. A leftover temporary file makes ReadUnderLease reject the
        // session as interrupted.
        string temporaryPath = Path.Combine(sessionPath, "receipt-" + Guid.NewGuid().ToString("N") + ".tmp");
        WriteNew(temporaryPath, ConsoleOwnerJson.Write(changed));
        using IDisposable? rootTree = ConsoleOwnerFileSafety.PinDirectoryTree(_paths.RootDirectory, sessionPath);
        ConsoleOwnerFileSafety.NoLinks(finalPath);
        RequirePrivateDirectory(sessionPath);
        if (!NativeMethods.MoveFileExW(
            ConsoleOwnerWindowsPath.ToExtended(temporaryPath),
            ConsoleOwnerWindowsPath.ToExtended(finalPath),
            MoveFileReplaceExisting
            | MoveFileWriteThrough))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        using SessionKey committed = ReadUnderLease(binding);
        if (committed.Receipt != changed) throw new InvalidDataException("Console-owner commit recheck failed.");
        return true;
    }

    /// <summary>
    /// Must run with the profile lease held. The session directory must contain exactly
    /// receipt.json, and the receipt's binding must equal the requested one. The stored key must
    /// decrypt for this user and binding, be 32 bytes long, and reproduce the stored MAC. On any
    /// failure the key is zeroed before rethrowing.
    /// </summary>
    private SessionKey ReadUnderLease(ConsoleOwnerBinding binding)
    {
        string profile = ProfilePath(binding.ProfileId);
        ValidateProfileEntries(profile);
        string path = SessionPath(binding);
        RequirePrivateDirectory(path);
        string[] entries = Directory.EnumerateFileSystemEntries(path).Select(Path.GetFileName).ToArray();
        if (!entries.SequenceEqual(["receipt.json"]))
            throw new InvalidDataException("Console-owner session has missing or interrupted state.");
        string receiptPath = Path.Combine(path, "receipt.json");
        ConsoleOwnerReceipt receipt = ConsoleOwnerJson.Read<ConsoleOwnerReceipt>(ReadFile(receiptPath, ReceiptMaximumBytes), ReceiptMaximumBytes);
        ConsoleOwnerJson.Validate(receipt);
        if (receipt.Binding != binding)
            throw new InvalidDataException("Console-owner exact binding changed.");
        byte[] key;
        try
        {
            // Decryption and Base64 failures are both reported as InvalidDataException, so callers
            // see one error type for unusable session state.
            key = ProtectedData.Unprotect(Convert.FromBase64String(receipt.ProtectedSessionKey), Entropy(binding), DataProtectionScope.CurrentUser);
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            throw new InvalidDataException("Console-owner protected session authority unavailable.");
        }
        try
        {
            // Recomputes the MAC over the receipt with Mac cleared and compares the decoded bytes
            // in constant time. A non-hex Mac throws FormatException and reaches the catch below.
            if (key.Length != 32 || !CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(receipt.Mac),
                Convert.FromHexString(Sign(receipt with { Mac = "" }, key).Mac)))
                throw new InvalidDataException("Console-owner receipt authentication failed.");
            return new SessionKey(receipt, key);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(key);
            throw;
        }
    }

    internal string SessionPath(ConsoleOwnerBinding binding) => Path.Combine(ProfilePath(binding.ProfileId), binding.SessionId.ToString("N"));

    /// <summary>
    /// Rejects bindings for another installation root or another Windows account before any path is
    /// built from them.
    /// </summary>
    private void ValidateLocal(ConsoleOwnerBinding binding)
    {
        ConsoleOwnerJson.Validate(binding);
        if (binding.Root != _paths.RootDirectory || binding.UserSid != _sid.Value)
            throw new InvalidDataException("Console-owner store belongs to another root/account.");
    }

    /// <summary>
    /// Computes HMAC-SHA256 over the domain label followed by the JSON of the receipt with Mac
    /// empty, and stores it as lowercase hex. Any Mac already on the input receipt is ignored.
    /// </summary>
    private static ConsoleOwnerReceipt Sign(ConsoleOwnerReceipt receipt, byte[] key)
    {
        byte[] payload = ConsoleOwnerJson.Write(receipt with { Mac = "" });
        byte[] transcript = [.. ReceiptDomain, .. payload];
        return receipt with { Mac = Convert.ToHexStringLower(HMACSHA256.HashData(key, transcript)) };
    }

    /// <summary>
    /// DPAPI entropy is the SHA-256 of a fixed label plus the binding hash, so a protected key
    /// copied into another binding's receipt does not decrypt.
    /// </summary>
    private static byte[] Entropy(ConsoleOwnerBinding binding) =>
        SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("Peldedex.ConsoleOwner.DPAPI.v1\0" + ConsoleOwnerJson.BindingHash(binding)));

    private string ProfilePath(Guid profile) => Path.Combine(SessionsRoot, profile.ToString("N"));
    private void EnsureTree()
    {
        _files.EnsureConsoleRoot();
        EnsurePrivateDirectory(SessionsRoot);
    }
    /// <summary>
    /// A profile may hold at most two entries: a regular .lease file and one directory named by a
    /// non-empty GUID in N format. Reading three entries is enough to detect an extra one, and
    /// links are refused for every entry.
    /// </summary>
    private void ValidateProfileEntries(string profile)
    {
        RequirePrivateDirectory(profile);
        string[] entries = Directory.EnumerateFileSystemEntries(profile).Take(3).ToArray();
        if (entries.Length > 2) throw new InvalidDataException("Console-owner profile state is ambiguous.");
        foreach (string entry in entries)
        {
            ConsoleOwnerFileSafety.NoLinks(entry);
            if (Path.GetFileName(entry) == ".lease" && File.Exists(entry)) continue;
            if (!Directory.Exists(entry) || !Guid.TryParseExact(Path.GetFileName(entry), "N", out Guid id) || id == Guid.Empty)
                throw new InvalidDataException("Unknown console-owner profile state.");
            RequirePrivateDirectory(entry);
        }
    }
    private ConsoleOwnerPrivateFiles.FileLease? TryLease(string profile) => _files.TryLease(Path.Combine(profile, ".lease"));
    /// <summary>
    /// Pins the tree and checks links and a private ACL before opening, then verifies the pinned
    /// file identity both before and after reading. Sizes below 2 bytes or above the maximum are
    /// rejected.
    /// </summary>
    private byte[] ReadFile(string path, int maximum)
    {
        using IDisposable? rootTree = ConsoleOwnerFileSafety.PinDirectoryTree(_paths.RootDirectory, Path.GetDirectoryName(path));
        ConsoleOwnerFileSafety.NoLinks(path);
        ValidateAcl(path, directory: false);
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read);
        ConsoleOwnerPinnedFile.Verify(stream, path);
        if (stream.Length < 2 || stream.Length > maximum) throw new InvalidDataException("Console-owner file bound exceeded.");
        byte[] bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        ConsoleOwnerPinnedFile.Verify(stream, path);
        return bytes;
    }
    private void WriteNew(string path, byte[] bytes) => _files.WriteNew(path, bytes, ReceiptMaximumBytes);
    private void EnsurePrivateDirectory(string path) => _files.EnsureDirectory(path, false);
    private void RequirePrivateDirectory(string path) => _files.RequireDirectory(path);
    private void ValidateAcl(string path, bool directory) => ConsoleOwnerFileSafety.RequirePrivateAcl(path, directory, _sid);

    /// <summary>
    /// Pairs a verified receipt with its decrypted key. Dispose zeroes the Key array in place, so
    /// any other holder of that array reference sees zeros afterwards.
    /// </summary>
    internal sealed class SessionKey(ConsoleOwnerReceipt receipt, byte[] key) : IDisposable
    {
        internal ConsoleOwnerReceipt Receipt { get; } = receipt;
        internal byte[] Key { get; } = key;
        public void Dispose() => CryptographicOperations.ZeroMemory(Key);
    }
}
