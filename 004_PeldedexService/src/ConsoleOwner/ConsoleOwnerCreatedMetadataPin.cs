/*
 * Creates one metadata file exactly once below the configured root, then re-checks it against the
 * bytes it was given. The constructor derives the target path and the chain of parent directories
 * and copies the bytes. CreateOnce opens each parent in order and records its file identity,
 * creates the leaf exclusively, writes and flushes the bytes, then reads them back.
 * RequireUnchanged repeats the parent and byte checks and returns a length and digest stamp. A
 * static registry under its own lock limits the pins and directories the process keeps, and any
 * failure sets held, after which every later call throws.
 */
using Peldedex.Core.Paths;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Peldedex.Service.ConsoleOwner;

// A successfully exclusive CreateNew is the mechanical preimage of one complete immutable record.
internal sealed class ConsoleOwnerCreatedMetadataPin
{
    const uint FileListDirectory = 0x0000_0001;
    const uint FileReadAttributes = 0x0000_0080;
    const uint ReadControl = 0x0002_0000;
    const uint GenericRead = 0x8000_0000;
    const uint GenericWrite = 0x4000_0000;
    const uint ShareReadWrite = 0x3;
    const uint CreateNew = 1;
    const uint OpenExisting = 3;
    const uint FlagBackupSemantics = 0x0200_0000;
    const uint FlagOpenReparsePoint = 0x0020_0000;
    const uint FlagWriteThrough = 0x8000_0000;
    const uint FileTypeDisk = 1;
    const uint AttributeDirectory = 0x10;
    const uint AttributeDevice = 0x40;
    const uint AttributeReparsePoint = 0x400;
    const int FileIdInfoClass = 18;
    const uint FileIdInfoSize = 24;
    const int FileStreamInfoClass = 7;
    const int ErrorHandleEof = 38;
    const uint OwnerSecurityInformation = 1;
    const uint DaclSecurityInformation = 4;

    static readonly object RegistryGate = new();
    /// <summary>
    /// Shared by all instances and keyed by target path without regard to case, so two pins whose
    /// paths differ only in case collide.
    /// </summary>
    static readonly Dictionary<string, ConsoleOwnerCreatedMetadataPin> Retained = new(64, StringComparer.OrdinalIgnoreCase);
    readonly string root;
    readonly string privateRoot;
    readonly string directory;
    readonly string target;
    readonly byte[] expected;
    readonly byte[] readback;
    readonly Slot[] parents;
    readonly Slot leaf;
    /// <summary>
    /// Captured in CreateOnce before any parent is opened, because RequireHandleSecurity compares
    /// owners and rules against it.
    /// </summary>
    SecurityIdentifier sid;
    FileStream stream;
    /// <summary>
    /// Goes from 0 to 1 through CompareExchange, so a second CreateOnce fails even after a
    /// successful first call.
    /// </summary>
    int attempted;
    bool held;
    bool complete;
    readonly object gate = new();
    /// <summary>
    /// These scratch buffers are reused on every check and are only touched under gate.
    /// </summary>
    readonly byte[] streams = new byte[4096];
    readonly byte[] securityBytes = new byte[16 * 1024];
    readonly StringBuilder finalPath = new(512);

    sealed class Slot(string path)
    {
        internal readonly string Path = path;
        /// <summary>
        /// Raw is the handle the checks use; View wraps it only for the leaf and does not own it.
        /// </summary>
        internal nint Raw;
        internal SafeFileHandle View;
        internal ObjectId Identity;
        internal bool Captured;
    }

    readonly record struct ObjectId(ulong Volume, ulong Low, ulong High);

    internal ConsoleOwnerCreatedMetadataPin(PeldedexPaths paths, Guid profile, Guid seal, ConsoleOwnerMetadataLeaf role, byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (bytes is null) throw ConsoleOwnerCreatedMetadataPolicy.Invalid();
        ConsoleOwnerCreatedMetadataPolicy.RequireInputs(profile, seal, role, bytes.Length);
        root = paths.RootDirectory;
        // Together with the 512 limit on target, this keeps paths within the 512-character
        // capacity of finalPath used by RequireObject.
        if (root.Length > 240) throw ConsoleOwnerCreatedMetadataPolicy.Invalid();
        ConsoleOwnerWindowsPath.ToExtended(root);
        privateRoot = Path.Combine(root, "Data", "State", "TerrariaStoppedSeals");
        // GUIDs formatted with "N" are 32 hex digits without hyphens, which gives a fixed depth of
        // profile and seal folders.
        directory = Path.Combine(privateRoot, profile.ToString("N"), seal.ToString("N"));
        target = Path.Combine(directory, role == ConsoleOwnerMetadataLeaf.Seal ? "seal.json" : "consumed.json");
        if (target.Length > 512) throw ConsoleOwnerCreatedMetadataPolicy.Invalid();
        ConsoleOwnerWindowsPath.ToExtended(target);
        // Copied, so later changes to the caller's array cannot change what is written or
        // compared.
        expected = [.. bytes];
        readback = new byte[expected.Length];
        // For example, "Data", "State", the seals folder, the profile folder and the seal folder
        // give 5 components, so parents holds 6 slots: root plus each cumulative prefix.
        string[] relativeComponents = Path.GetRelativePath(root, directory).Split(Path.DirectorySeparatorChar);
        if (relativeComponents.Length + 1 > 16) throw ConsoleOwnerCreatedMetadataPolicy.Invalid();
        parents = new Slot[relativeComponents.Length + 1];
        parents[0] = new(root);
        string cursor = root;
        for (int index = 0; index < relativeComponents.Length; ++index)
            parents[index + 1] = new(cursor = Path.Combine(cursor, relativeComponents[index]));
        leaf = new(target);
    }

    internal void CreateOnce()
    {
        lock (gate)
            if (held || Interlocked.CompareExchange(ref attempted, 1, 0) != 0)
            {
                held = true;
                throw Invalid();
            }
            else
                try
                {
                    if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
                    // Registers the target before any handle is opened; TryAdd fails if another
                    // live pin already holds the same target.
                    ReserveMechanicalRetention();
                    using (var current = WindowsIdentity.GetCurrent()) sid = current.User ?? throw Invalid();
                    foreach (var parent in parents)
                    {
                        RequireRetainedCapacity();
                        // Backup semantics are needed to open a directory handle, and
                        // open-reparse-point opens a link itself rather than its target, which
                        // RequireObject then rejects; delete sharing is not granted.
                        parent.Raw = NativeMethods.CreateFileW(ConsoleOwnerWindowsPath.ToExtended(parent.Path), FileListDirectory | FileReadAttributes | ReadControl, ShareReadWrite, nint.Zero, OpenExisting, FlagBackupSemantics | FlagOpenReparsePoint, nint.Zero);
                        if (IsInvalid(parent.Raw)) throw Invalid();
                        parent.Identity = RequireObject(parent, true);
                        parent.Captured = true;
                        // Re-checks every parent captured so far, stopping at the first uncaptured
                        // one.
                        RequireParents(true);
                    }
                    RequireParents(false);
                    RequireRetainedCapacity();
                    // CreateNew fails if the file already exists, and share mode 0 keeps any other
                    // open out while the handle lives.
                    leaf.Raw = NativeMethods.CreateFileW(ConsoleOwnerWindowsPath.ToExtended(target), GenericRead | GenericWrite, 0, nint.Zero, CreateNew, FlagWriteThrough | FlagOpenReparsePoint, nint.Zero);
                    if (IsInvalid(leaf.Raw)) throw Invalid();
                    leaf.View = new(leaf.Raw, false);
                    // A buffer size of 1 turns off FileStream buffering, so reads and writes go
                    // straight to the handle.
                    stream = new(leaf.View, FileAccess.ReadWrite, 1, false);
                    leaf.Identity = RequireObject(leaf, false);
                    leaf.Captured = true;
                    // A freshly created file must be empty before anything is written.
                    if (stream.Length != 0) throw Invalid();
                    RequireParents(false);
                    stream.Write(expected);
                    // Flush(true) also asks the OS to flush to disk before the bytes are read
                    // back.
                    stream.Flush(true);
                    RequireSameBytes();
                    RequireParents(false);
                    RequireRetainedCapacity();
                    complete = true;
                }
                catch { held = true; throw; }
    }

    internal ConsoleOwnerPreparationFileStamp RequireUnchanged()
    {
        lock (gate)
            try
            {
                if (held || !complete) throw Invalid();
                RequireRetainedCapacity();
                RequireParents(false);
                RequireSameBytes();
                RequireParents(false);
                // The stamp is built from expected, which the readback has just been shown to
                // match.
                return new(expected.LongLength, ConsoleOwnerJson.Digest(expected));
            }
            catch { held = true; throw; }
    }

    void ReserveMechanicalRetention()
    {
        lock (RegistryGate)
        {
            var directories = Retained.Values.Select(static pin => pin.directory).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            ConsoleOwnerCreatedMetadataPolicy.RequireCapacity(Retained.Count, directories.Length, !directories.Contains(directory, StringComparer.OrdinalIgnoreCase));
            if (!Retained.TryAdd(target, this)) throw Invalid();
        }
    }

    void RequireRetainedCapacity()
    {
        lock (RegistryGate)
            if (Retained.Count > 64 || Retained.Values.Select(static pin => pin.directory).Distinct(StringComparer.OrdinalIgnoreCase).Take(33).Count() > 32
                || !Retained.TryGetValue(target, out var same) || !ReferenceEquals(same, this) || parents.Length > 16 || expected.Length > 65536)
                throw Invalid();
    }

    void RequireParents(bool capturedOnly)
    {
        foreach (var parent in parents)
        {
            if (!parent.Captured)
            {
                // Used during capture, when later slots are not yet open.
                if (capturedOnly) break;
                throw Invalid();
            }
            if (RequireObject(parent, true) != parent.Identity) throw Invalid();
        }
    }

    void RequireSameBytes()
    {
        // Identity and length are checked before reading, so a swapped or resized file is rejected
        // first.
        if (stream is null || !leaf.Captured || RequireObject(leaf, false) != leaf.Identity || stream.Length != expected.Length) throw Invalid();
        try
        {
            stream.Position = 0;
            stream.ReadExactly(readback);
            // ReadByte returning -1 proves no bytes follow the expected content, and identity is
            // checked again after the read.
            if (stream.ReadByte() != -1 || !readback.AsSpan().SequenceEqual(expected) || stream.Length != expected.LongLength
                || RequireObject(leaf, false) != leaf.Identity) throw Invalid();
        }
        finally { CryptographicOperations.ZeroMemory(readback); }
    }

    ObjectId RequireObject(Slot slot, bool directory)
    {
        // The object must be on disk, have the requested kind, be neither a reparse point nor a
        // device, and have a nonzero file id; a file must also have exactly one hard link.
        if (IsInvalid(slot.Raw) || NativeMethods.GetFileType(slot.Raw) != FileTypeDisk
            || !NativeMethods.GetFileInformationByHandle(slot.Raw, out var info)
            || (((info.Attributes & AttributeDirectory) != 0) != directory)
            || (info.Attributes & (AttributeReparsePoint | AttributeDevice)) != 0
            || !directory && info.Links != 1 || !NativeMethods.GetFileId(slot.Raw, FileIdInfoClass, out var id, FileIdInfoSize) || id.Volume == 0 || (id.Low | id.High) == 0)
            throw Invalid();
        finalPath.Clear();
        // If the buffer is too small, the call returns the required size, so a result at or above
        // capacity is rejected; the exact path match detects a move or rename.
        var pathLength = NativeMethods.GetFinalPathNameByHandleW(slot.Raw, finalPath, (uint)finalPath.Capacity, 0);
        if (pathLength == 0 || pathLength >= finalPath.Capacity || !string.Equals(finalPath.ToString(), ConsoleOwnerWindowsPath.ToExtended(slot.Path), StringComparison.OrdinalIgnoreCase)) throw Invalid();
        RequireStreams(slot.Raw, directory, ((long)info.SizeHigh << 32) | info.SizeLow);
        // Only privateRoot and objects below it get ownership and ACL checks; root, Data and State
        // are checked for identity and streams only.
        if (string.Equals(slot.Path, privateRoot, StringComparison.OrdinalIgnoreCase)
            || slot.Path.StartsWith(privateRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) RequireHandleSecurity(slot.Raw, directory);
        return new(id.Volume, id.Low, id.High);
    }

    void RequireStreams(nint raw, bool directory, long length)
    {
        Array.Clear(streams);
        var observed = NativeMethods.GetFileInformationByHandleEx(raw, FileStreamInfoClass, streams, (uint)streams.Length);
        var reason = Marshal.GetLastPInvokeError();
        if (directory)
        {
            // A directory with no streams reports end of file; otherwise the buffer must come back
            // all zero.
            if (!observed && reason == ErrorHandleEof) return;
            if (!observed || streams.Any(value => value != 0)) throw Invalid();
        }
        else
        {
            if (!observed) throw Invalid();
            ConsoleOwnerPinnedFile.RequireSoleDefaultStream(streams, length);
        }
    }

    void RequireHandleSecurity(nint raw, bool directory)
    {
        if (!OperatingSystem.IsWindows() || sid is null) throw Invalid();
        Array.Clear(securityBytes);
        // Reads only the owner and the DACL; a descriptor larger than the 16 KB buffer fails here.
        if (!NativeMethods.GetKernelObjectSecurity(raw, OwnerSecurityInformation | DaclSecurityInformation, securityBytes, (uint)securityBytes.Length, out var length)
            || length == 0 || length > securityBytes.Length) throw Invalid();
        FileSystemSecurity observedSecurity = directory ? new DirectorySecurity() : new FileSecurity();
        observedSecurity.SetSecurityDescriptorBinaryForm(securityBytes.AsSpan(0, (int)length).ToArray());
        // Inherited rules are included, and taking 17 is enough to spot more than 16.
        var rules = observedSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().Take(17).ToArray();
        // Directories must also have protected rules that block inheritance; for files, each rule,
        // inherited or not, must still pass the loop below.
        if (!Equals(observedSecurity.GetOwner(typeof(SecurityIdentifier)), sid) || (directory && !observedSecurity.AreAccessRulesProtected) || rules.Length is 0 or > 16)
            throw Invalid();
        // Each rule must be an Allow of FullControl for the current user's SID, so any other
        // principal or partial grant fails.
        foreach (var rule in rules) if (!rule.IdentityReference.Equals(sid) || rule.AccessControlType != AccessControlType.Allow || rule.FileSystemRights != FileSystemRights.FullControl) throw Invalid();
    }

    /// <summary>
    /// Both zero and -1, the Win32 invalid handle value, count as a failed open.
    /// </summary>
    static bool IsInvalid(nint raw) => raw == nint.Zero || raw == new nint(-1);
    static InvalidDataException Invalid() => ConsoleOwnerCreatedMetadataPolicy.Invalid();
}
