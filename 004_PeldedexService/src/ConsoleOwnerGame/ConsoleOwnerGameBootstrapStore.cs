/*
 * Keeps a game admission bootstrap as a DPAPI-protected file in a per-admission runtime directory
 * and reads it back under strict checks. Issue validates the body, writes the plain binding to
 * selection.json and the encrypted body, as base64, to bootstrap.json, then reads both back and
 * compares the serialized bytes. Read checks the directory's entries, loads the selection,
 * decrypts with entropy derived from the root and admission ID, and validates the body against
 * that selection and the clock. Consume adds an empty owner-admission.lock marker. Byte arrays
 * holding the key or snapshot are zeroed after use.
 */
using System.Security.Cryptography;
using System.Text;
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using Peldedex.Service.ConsoleOwner;

namespace Peldedex.Service.ConsoleOwnerGame;

/// <summary>
/// PreparationHistory is left out of the JSON when null, so serialized comparisons only see it when
/// it is set.
/// </summary>
internal sealed record ConsoleOwnerGameBootstrapBody(
    int Revision,
    Guid AdmissionId,
    ConsoleOwnerBinding Binding,
    ConsoleOwnerProcessIdentity ExpectedService,
    ulong IssuedMilliseconds,
    ulong DeadlineMilliseconds,
    byte[] BootstrapKey,
    byte[] ProfileSnapshot,
    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    ConsoleOwnerPreparationHistory? PreparationHistory = null);

/// <summary>
/// ProtectedBody holds the base64 text of the DPAPI ciphertext; Read only accepts Revision 2.
/// </summary>
internal sealed record ConsoleOwnerGameProtectedBootstrap(int Revision, string ProtectedBody);

internal static class ConsoleOwnerGameBootstrapPolicy {
    /// <summary>
    /// This 16 KiB limit applies three times: to the profile snapshot length, to the profile JSON
    /// read, and to the whole serialized body.
    /// </summary>
    internal const int MaximumBodyBytes = 16 * 1024;
    /// <summary>
    /// DeadlineMilliseconds must equal IssuedMilliseconds plus this 30 second window.
    /// </summary>
    internal const ulong AdmissionMilliseconds = 30_000;

    internal static ServerProfile Validate(
        ConsoleOwnerGameBootstrapBody body,
        Guid admissionId,
        ConsoleOwnerBinding binding,
        ulong now)
    {
        if (body is null) throw new InvalidDataException("Game bootstrap absent.");
        ConsoleOwnerJson.Validate(binding);
        ConsoleOwnerJson.Validate(body.ExpectedService);
        // For example, with Root C:\P, the expected service image must be
        // C:\P\App\Service\Peldedex.Service.exe, compared without regard to case.
        if (body.Revision != 2 || admissionId == Guid.Empty ||
            body.AdmissionId != admissionId || body.Binding != binding ||
            body.BootstrapKey?.Length != 32 || body.ProfileSnapshot is null ||
            body.ProfileSnapshot.Length is < 2 or > MaximumBodyBytes ||
            body.ExpectedService.WindowsSession != binding.WindowsSession ||
            !string.Equals(
                body.ExpectedService.Image,
                Path.Combine(binding.Root, "App", "Service", "Peldedex.Service.exe"),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Game bootstrap exact binding differs.");
        }
        ConsoleOwnerPreparationHistoryPolicy.Validate(body.PreparationHistory, admissionId, binding.SessionId);
        // Here the high-water mark is the issue time, so this only rejects a broken deadline, a
        // clock earlier than issuance, or an expired admission; the returned budget is discarded.
        Remaining(body, body.IssuedMilliseconds, now);
        var profile = ConsoleOwnerJson.Read<ServerProfile>(body.ProfileSnapshot, MaximumBodyBytes);
        RequireProfileBinding(profile, binding);
        // The size of the whole body is checked only after the parts pass; the buffer holds the
        // key, so it is zeroed even when the check throws.
        byte[] whole = ConsoleOwnerJson.Write(body);
        try {
            if (whole.Length > MaximumBodyBytes)
                throw new InvalidDataException("Game bootstrap total body bound exceeded.");
        } finally {
            CryptographicOperations.ZeroMemory(whole);
        }
        return profile;
    }

    internal static void RequireProfileBinding(ServerProfile profile, ConsoleOwnerBinding binding) {
        if (profile is null || profile.SchemaVersion != 2 || profile.Id != binding.ProfileId ||
            profile.Package is null || profile.Package.PackageId != binding.PackageId ||
            profile.Package.PackageVersion != binding.PackageVersion)
        {
            throw new InvalidDataException("Game bootstrap private profile differs from signed selection.");
        }
        GameAdapterProfileV2Identity? identity = profile.AdapterPackageV2;
        if (identity is null || identity.PublisherId != binding.PublisherId ||
            identity.SigningKeyId != binding.SigningKeyId ||
            identity.Sequence != binding.PackageSequence ||
            identity.UnsignedEnvelopeSha256 != binding.UnsignedEnvelopeSha256 ||
            identity.ArchiveSha256 != binding.AdapterArchiveSha256)
        {
            throw new InvalidDataException("Game bootstrap private profile differs from signed selection.");
        }
    }

    /// <summary>
    /// Worked case: issued 1000 gives deadline 31000; with highWater 1000 and now 21000 it returns
    /// 10000. A now below highWater means the clock went backwards, and the first test keeps Issued
    /// plus the window from overflowing.
    /// </summary>
    internal static int Remaining(ConsoleOwnerGameBootstrapBody body, ulong highWater, ulong now) {
        if (body is null || body.IssuedMilliseconds > ulong.MaxValue - AdmissionMilliseconds ||
            body.DeadlineMilliseconds != body.IssuedMilliseconds + AdmissionMilliseconds ||
            highWater < body.IssuedMilliseconds || now < highWater)
        {
            throw new InvalidDataException("Original game bootstrap clock/budget changed.");
        }
        if (now >= body.DeadlineMilliseconds)
            throw new TimeoutException("Original game bootstrap admission expired.");
        // The result is at most 30000 here, so the checked cast cannot fail.
        return checked((int)(body.DeadlineMilliseconds - now));
    }
}

internal sealed class ConsoleOwnerGameBootstrapStore {
    private readonly PeldedexPaths paths;
    private readonly ConsoleOwnerPrivateFiles files;

    internal ConsoleOwnerGameBootstrapStore(PeldedexPaths paths, Guid admissionId) {
        if (admissionId == Guid.Empty) throw new InvalidDataException("Game admission ID absent.");
        this.paths = paths;
        files = new(paths);
        AdmissionId = admissionId;
        // The "N" format gives 32 hex digits without hyphens, so each admission gets its own
        // folder name.
        DirectoryPath = Path.Combine(paths.RuntimeDirectory, "ConsoleOwners", "GameAdmissions", admissionId.ToString("N"));
    }

    internal Guid AdmissionId { get; }
    internal string DirectoryPath { get; }

    internal void Issue(ConsoleOwnerGameBootstrapBody body, ulong now) {
        if (body is null) throw new InvalidDataException("Game bootstrap absent.");
        // The root and account are checked before validation, so nothing is written for another
        // root or user.
        Local(body.Binding);
        ConsoleOwnerGameBootstrapPolicy.Validate(body, AdmissionId, body.Binding, now);
        byte[] clear = ConsoleOwnerJson.Write(body);
        try {
            // CurrentUser scope plus the entropy ties the ciphertext to this account, root and
            // admission ID.
            byte[] ciphertext = ProtectedData.Protect(clear, Entropy(), DataProtectionScope.CurrentUser);
            files.EnsureConsoleRoot();
            files.EnsureDirectory(Path.GetDirectoryName(DirectoryPath)!, false);
            files.EnsureDirectory(DirectoryPath, true);
            files.WriteNew(Path.Combine(DirectoryPath, "selection.json"), ConsoleOwnerJson.Write(body.Binding), 16 * 1024);
            files.WriteNew(Path.Combine(DirectoryPath, "bootstrap.json"), ConsoleOwnerJson.Write(new ConsoleOwnerGameProtectedBootstrap(2, Convert.ToBase64String(ciphertext))), 64 * 1024);
            // The readback goes through the full Read path with the same clock value, so anything
            // that fails to round-trip through the files and decryption throws here; the read copy
            // is always cleared.
            ConsoleOwnerGameBootstrapBody read = Read(now);
            try {
                byte[] readClear = ConsoleOwnerJson.Write(read);
                try {
                    if (!clear.AsSpan().SequenceEqual(readClear)) throw new InvalidDataException("Exact game bootstrap readback differs.");
                } finally {
                    CryptographicOperations.ZeroMemory(readClear);
                }
            } finally {
                Clear(read);
            }
        } finally {
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    internal ConsoleOwnerBinding ReadSelection() {
        RequireEntries(false);
        // The 16 KiB limit is applied both to the file read and to the JSON parse.
        var binding = ConsoleOwnerJson.Read<ConsoleOwnerBinding>(files.ReadPrivate(Path.Combine(DirectoryPath, "selection.json"), 16 * 1024), 16 * 1024);
        Local(binding);
        return binding;
    }

    internal ConsoleOwnerGameBootstrapBody Read(ulong now) {
        RequireEntries(true);
        ConsoleOwnerBinding selection = ReadSelection();
        var protectedBootstrap = ConsoleOwnerJson.Read<ConsoleOwnerGameProtectedBootstrap>(
            files.ReadPrivate(Path.Combine(DirectoryPath, "bootstrap.json"), 64 * 1024),
            64 * 1024);
        // These bounds apply to the base64 text, not to the decoded bytes.
        if (protectedBootstrap.Revision != 2 || protectedBootstrap.ProtectedBody is not { Length: >= 32 and <= 32 * 1024 }) {
            throw new InvalidDataException("Protected game bootstrap shape differs.");
        }

        byte[] clear;
        try {
            byte[] ciphertext = Convert.FromBase64String(protectedBootstrap.ProtectedBody);
            // Re-encoding and comparing rejects any base64 that is not in the exact form
            // ToBase64String produces.
            if (Convert.ToBase64String(ciphertext) != protectedBootstrap.ProtectedBody)
                throw new InvalidDataException("Protected game bootstrap encoding differs.");
            clear = ProtectedData.Unprotect(ciphertext, Entropy(), DataProtectionScope.CurrentUser);
        } catch (Exception exception) when (exception is FormatException or CryptographicException) {
            throw new InvalidDataException("Protected game bootstrap unavailable.");
        }
        ConsoleOwnerGameBootstrapBody? body = null;
        try {
            body = ConsoleOwnerJson.Read<ConsoleOwnerGameBootstrapBody>(clear, ConsoleOwnerGameBootstrapPolicy.MaximumBodyBytes);
            // The body is checked against the binding from selection.json, not against its own
            // Binding, so the two files must agree.
            ConsoleOwnerGameBootstrapPolicy.Validate(body, AdmissionId, selection, now);
            return body;
        } catch {
            if (body is not null) Clear(body);
            throw;
        } finally {
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    /// <summary>
    /// The serialized bytes are compared; only the fresh copy is cleared, and the expected body
    /// stays with the caller.
    /// </summary>
    internal void RequireUnchanged(ConsoleOwnerGameBootstrapBody expected, ulong now) {
        ConsoleOwnerGameBootstrapBody current = Read(now);
        byte[]? cb = null, cc = null;
        try {
            cb = ConsoleOwnerJson.Write(expected);
            cc = ConsoleOwnerJson.Write(current);
            if (!cb.AsSpan().SequenceEqual(cc)) throw new InvalidDataException("Original protected game bootstrap changed.");
        } finally {
            Clear(current);
            if (cb is not null) CryptographicOperations.ZeroMemory(cb);
            if (cc is not null) CryptographicOperations.ZeroMemory(cc);
        }
    }

    /// <summary>
    /// The marker is flushed to disk and verified; once it exists, RequireEntries accepts it only
    /// while it is empty.
    /// </summary>
    internal void Consume() {
        string marker = Path.Combine(DirectoryPath, "owner-admission.lock");
        using ConsoleOwnerPrivateFiles.FileLease lease = files.CreateNew(marker);
        lease.File.Flush(true);
        files.Verify(lease.File, marker);
    }

    /// <summary>
    /// Zeroes the key and snapshot arrays in place; the record's other fields stay as they are.
    /// </summary>
    internal static void Clear(ConsoleOwnerGameBootstrapBody body) {
        CryptographicOperations.ZeroMemory(body.BootstrapKey);
        CryptographicOperations.ZeroMemory(body.ProfileSnapshot);
    }

    private void Local(ConsoleOwnerBinding binding) {
        ConsoleOwnerJson.Validate(binding);
        // Ordinal string comparison: the root must match exactly, case included.
        if (binding.Root != paths.RootDirectory || binding.UserSid != files.Sid.Value)
            throw new InvalidDataException("Game bootstrap root/account differs.");
    }

    private void RequireEntries(bool requireBootstrap) {
        files.RequireDirectory(DirectoryPath);
        // Taking four names is enough to notice more than the three allowed ones without listing a
        // large directory.
        string[] names = Directory.EnumerateFileSystemEntries(DirectoryPath)
            .Take(4).Select(Path.GetFileName).ToArray()!;
        // Accepted sets: selection.json alone (only when no bootstrap is required), selection.json
        // with bootstrap.json, or either with the lock marker.
        if (names.Length is < 1 or > 3 || !names.Contains("selection.json") ||
            (requireBootstrap && !names.Contains("bootstrap.json")) ||
            names.Any(name => name is not ("selection.json" or "bootstrap.json" or "owner-admission.lock")))
        {
            throw new InvalidDataException("Unknown or interrupted game bootstrap inventory.");
        }
        if (names.Contains("owner-admission.lock")) {
            string marker = Path.Combine(DirectoryPath, "owner-admission.lock");
            ConsoleOwnerFileSafety.NoLinks(marker);
            // The marker is opened read-only so the length check sees the file that was verified.
            using var stream = new FileStream(marker, FileMode.Open, FileAccess.Read, FileShare.Read);
            files.Verify(stream, marker);
            if (stream.Length != 0) throw new InvalidDataException("Game bootstrap consume marker changed.");
        }
    }

    /// <summary>
    /// Entropy is the SHA-256 of the UTF-8 label, root and admission ID joined by NUL characters,
    /// so a different root or admission makes Unprotect fail.
    /// </summary>
    private byte[] Entropy() => SHA256.HashData(Encoding.UTF8.GetBytes(
        "Peldedex.ConsoleOwner.GameBootstrap.v2\0" + paths.RootDirectory + "\0" + AdmissionId.ToString("N")));
}
