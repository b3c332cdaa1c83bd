/*
 * Issues, stores and reloads a short-lived game admission bootstrap for one console owner. Issue
 * checks the body through ConsoleOwnerGameBootstrapPolicy and writes selection.json and
 * bootstrap.json into a per-admission directory. The full body is serialized, protected with DPAPI
 * for the current user under admission-specific entropy, and then read back to confirm a
 * byte-exact match. Read enforces the directory inventory, unwraps the protected body and
 * validates it again against the stored selection and the clock. Secret byte arrays are zeroed in
 * finally blocks or through Clear once callers are done with them.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Peldedex.Service;



/// <summary>
/// PreparationHistory is left out of the JSON when null, so a body without history serializes
/// without that member at all.
/// </summary>
internal sealed record ConsoleOwnerGameBootstrapBody(
    int Revision, Guid AdmissionId, ConsoleOwnerBinding Binding,
    ConsoleOwnerProcessIdentity ExpectedService, ulong IssuedMilliseconds,
    ulong DeadlineMilliseconds, byte[] BootstrapKey, byte[] ProfileSnapshot,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ConsoleOwnerPreparationHistory? PreparationHistory = null);
/// <summary>
/// ProtectedBody holds the Base64 text of the DPAPI output, not the JSON body itself.
/// </summary>
internal sealed record ConsoleOwnerGameProtectedBootstrap(int Revision, string ProtectedBody);

internal static class ConsoleOwnerGameBootstrapPolicy
{
    internal const int MaximumBodyBytes = 16 * 1024;
    internal const ulong AdmissionMilliseconds = 30_000UL;
    /// <summary>
    /// Returns the parsed profile only after every check passes, so callers can use the profile as
    /// proof that the body, the binding and the clock all agree.
    /// </summary>
    internal static ServerProfile Validate(
        ConsoleOwnerGameBootstrapBody body, Guid admissionId,
        ConsoleOwnerBinding binding, ulong now)
    {
        if (body is null)
        {
            throw new InvalidDataException("Game bootstrap absent.");
        }
        ConsoleOwnerJson.Validate(binding);
        ConsoleOwnerJson.Validate(body.ExpectedService);
        // The service image must be exactly Root\App\Service\Peldedex.Service.exe under the
        // binding root, compared without regard to case. The Binding comparison uses record
        // equality across all of its members.
        if (body.Revision != 2 || admissionId == Guid.Empty ||
            body.AdmissionId != admissionId || body.Binding != binding ||
            body.BootstrapKey?.Length != 32 || body.ProfileSnapshot is null ||
            body.ProfileSnapshot.Length is < 2 or > MaximumBodyBytes ||
            body.ExpectedService.WindowsSession != binding.WindowsSession ||
            !string.Equals(body.ExpectedService.Image,
                Path.Combine(binding.Root, "App", "Service",
                    "Peldedex.Service.exe"), StringComparison.OrdinalIgnoreCase))

        {
            throw new InvalidDataException("Game bootstrap exact binding differs.");
        }
        ConsoleOwnerPreparationHistoryPolicy.Validate(
            body.PreparationHistory, admissionId, binding.SessionId);
        // Passing IssuedMilliseconds as the high-water mark reduces the check to the fixed
        // 30-second budget and the deadline; the returned value is discarded.
        Remaining(body, body.IssuedMilliseconds, now);
        ServerProfile profile = ConsoleOwnerJson.Read<ServerProfile>(
            body.ProfileSnapshot, MaximumBodyBytes);
        RequireProfileBinding(profile, binding);
        // The total size is checked on the re-serialized body, because a snapshot within its own
        // limit plus the key and history could still exceed 16 KiB.
        byte[] bodyBytes = ConsoleOwnerJson.Write(body);
        try
        {
            if (bodyBytes.Length > MaximumBodyBytes)
            {
                throw new InvalidDataException(
                    "Game bootstrap total body bound exceeded.");
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bodyBytes);
        }
        return profile;
    }

    /// <summary>
    /// Every package, publisher, signing key, sequence and hash field in the profile must equal the
    /// selection, so a snapshot for a different adapter build is rejected.
    /// </summary>
    internal static void RequireProfileBinding(
        ServerProfile profile, ConsoleOwnerBinding binding)
    {
        GameAdapterProfileV2Identity? adapter = profile?.AdapterPackageV2;
        if (profile is null ||
            profile.SchemaVersion != 2 ||
            profile.Id != binding.ProfileId ||
            profile.Package is null ||
            profile.Package.PackageId != binding.PackageId ||
            profile.Package.PackageVersion != binding.PackageVersion ||
            adapter is null ||
            adapter.PublisherId != binding.PublisherId ||
            adapter.SigningKeyId != binding.SigningKeyId ||
            adapter.Sequence != binding.PackageSequence ||
            adapter.UnsignedEnvelopeSha256 !=
                binding.UnsignedEnvelopeSha256 ||
            adapter.ArchiveSha256 != binding.AdapterArchiveSha256)
        {
            throw new InvalidDataException(
                "Game bootstrap private profile differs from signed selection.");
        }
    }

    /// <summary>
    /// Returns the milliseconds left before the deadline. For example, issued 1000 gives a required
    /// deadline of 31000; with highWater 1000 and now 5000 it returns 26000, and with now 31000 it
    /// throws TimeoutException.
    /// </summary>
    internal static int Remaining(
        ConsoleOwnerGameBootstrapBody body, ulong highWater, ulong now)
    {
        // The first test keeps issued + 30000 from wrapping around. Requiring now >= highWater
        // rejects a clock that has moved backwards past an earlier reading.
        if (body is null || body.IssuedMilliseconds > ulong.MaxValue - AdmissionMilliseconds ||
            body.DeadlineMilliseconds != body.IssuedMilliseconds +
                AdmissionMilliseconds ||
            highWater < body.IssuedMilliseconds || now < highWater)
        {
            throw new InvalidDataException(
                "Original game bootstrap clock/budget changed.");
        }
        if (now >= body.DeadlineMilliseconds)
        {
            throw new TimeoutException("Original game bootstrap admission expired.");
        }
        // Given the checks above, the difference is at most 30000, so the checked cast cannot
        // overflow.
        return checked((int)(body.DeadlineMilliseconds - now));
    }
}

internal sealed class ConsoleOwnerGameBootstrapStore
{
    private readonly PeldedexPaths paths;
    private readonly ConsoleOwnerPrivateFiles files;
    internal Guid AdmissionId { get; }
    internal string DirectoryPath { get; }
    internal ConsoleOwnerGameBootstrapStore(PeldedexPaths paths, Guid admissionId)
    {
        if (admissionId == Guid.Empty)
        {
            throw new InvalidDataException("Game admission ID absent.");
        }
        this.paths = paths;
        files = new ConsoleOwnerPrivateFiles(paths);
        AdmissionId = admissionId;
        // The admission GUID in "N" format names the directory, so each admission has its own
        // folder under RuntimeDirectory.
        DirectoryPath = Path.Combine(paths.RuntimeDirectory, "ConsoleOwners",
            "GameAdmissions", admissionId.ToString("N"));
    }

    internal void Issue(ConsoleOwnerGameBootstrapBody body, ulong now)
    {
        if (body is null)
        {
            throw new InvalidDataException("Game bootstrap absent.");
        }
        // The body's own binding must point at this root and account before anything is written.
        Local(body.Binding);
        ConsoleOwnerGameBootstrapPolicy.Validate(body, AdmissionId,
            body.Binding, now);
        byte[] logical = ConsoleOwnerJson.Write(body);
        try
        {
            byte[] protectedBody = ProtectedData.Protect(
                logical, Entropy(), DataProtectionScope.CurrentUser);
            files.EnsureConsoleRoot();
            // The parent and the admission directory are passed different flags; callers depend on
            // this exact pairing.
            files.EnsureDirectory(Path.GetDirectoryName(DirectoryPath)!, false);
            files.EnsureDirectory(DirectoryPath, true);
            files.WriteNew(Path.Combine(DirectoryPath, "selection.json"),
                ConsoleOwnerJson.Write(body.Binding), 16 * 1024);
            files.WriteNew(Path.Combine(DirectoryPath, "bootstrap.json"),
                ConsoleOwnerJson.Write(new ConsoleOwnerGameProtectedBootstrap(
                    2, Convert.ToBase64String(protectedBody))), 64 * 1024);
            // The files that were just written are read back through the same path real readers
            // use. Re-serializing the result must reproduce the original bytes, which catches any
            // loss in the protect, encode and parse round trip.
            ConsoleOwnerGameBootstrapBody loaded = Read(now);
            try
            {
                byte[] loadedBytes = ConsoleOwnerJson.Write(loaded);
                try
                {
                    if (!logical.AsSpan().SequenceEqual(loadedBytes))
                    {
                        throw new InvalidDataException(
                            "Exact game bootstrap readback differs.");
                    }
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(loadedBytes);
                }
            }
            finally
            {
                // The readback copy holds its own key and snapshot arrays, and those are zeroed
                // here.
                Clear(loaded);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(logical);
        }
    }

    internal ConsoleOwnerBinding ReadSelection()
    {
        // Selection is readable before bootstrap.json exists, so the inventory check here does not
        // require the bootstrap file.
        RequireEntries(false);
        ConsoleOwnerBinding binding = ConsoleOwnerJson.Read<ConsoleOwnerBinding>(
            files.ReadPrivate(Path.Combine(DirectoryPath, "selection.json"),
                16 * 1024), 16 * 1024);
        Local(binding);
        return binding;
    }

    internal ConsoleOwnerGameBootstrapBody Read(ulong now)
    {
        RequireEntries(true);
        // The body is later validated against this on-disk selection, not against its embedded
        // binding, so the two files must agree.
        ConsoleOwnerBinding binding = ReadSelection();
        var protectedJson = ConsoleOwnerJson.Read<ConsoleOwnerGameProtectedBootstrap>(
            files.ReadPrivate(Path.Combine(DirectoryPath, "bootstrap.json"), 64 * 1024),
            64 * 1024);
        if (protectedJson.Revision != 2 || protectedJson.ProtectedBody is null ||
            protectedJson.ProtectedBody.Length is < 32 or > 32768)
        {
            throw new InvalidDataException("Protected game bootstrap shape differs.");
        }
        byte[] logical;
        try
        {
            byte[] protectedBody = Convert.FromBase64String(
                protectedJson.ProtectedBody);
            // The Base64 round trip rejects any non-canonical text, such as text with whitespace
            // or other padding, that would still decode.
            if (Convert.ToBase64String(protectedBody) !=
                protectedJson.ProtectedBody)
            {
                throw new InvalidDataException(
                    "Protected game bootstrap encoding differs.");
            }
            logical = ProtectedData.Unprotect(protectedBody, Entropy(),
                DataProtectionScope.CurrentUser);
        }
        catch (Exception exception) when (exception is FormatException or
            CryptographicException)
        {
            throw new InvalidDataException(
                "Protected game bootstrap unavailable.");
        }
        ConsoleOwnerGameBootstrapBody? body = null;
        try
        {
            body = ConsoleOwnerJson.Read<ConsoleOwnerGameBootstrapBody>(logical,
                16 * 1024);
            ConsoleOwnerGameBootstrapPolicy.Validate(body, AdmissionId,
                binding, now);
            return body;
        }
        catch
        {
            // A body that parsed but failed validation still holds secret arrays, so they are
            // zeroed before rethrowing.
            if (body is not null)
            {
                Clear(body);
            }
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(logical);
        }
    }

    /// <summary>
    /// Throws unless the stored bootstrap re-serializes to the same bytes as expected. The reloaded
    /// copy and both serializations are always wiped, and expected itself is left untouched.
    /// </summary>
    internal void RequireUnchanged(
        ConsoleOwnerGameBootstrapBody expected, ulong now)
    {
        ConsoleOwnerGameBootstrapBody loaded = Read(now);
        byte[]? expectedBytes = null;
        byte[]? loadedBytes = null;
        try
        {
            expectedBytes = ConsoleOwnerJson.Write(expected);
            loadedBytes = ConsoleOwnerJson.Write(loaded);
            if (!expectedBytes.AsSpan().SequenceEqual(loadedBytes))
            {
                throw new InvalidDataException(
                    "Original protected game bootstrap changed.");
            }
        }
        finally
        {
            Clear(loaded);
            if (expectedBytes is not null)
            {
                CryptographicOperations.ZeroMemory(expectedBytes);
            }
            if (loadedBytes is not null)
            {
                CryptographicOperations.ZeroMemory(loadedBytes);
            }
        }
    }

    /// <summary>
    /// Adds an empty marker, flushed to disk and verified. RequireEntries afterwards accepts it
    /// only while its length stays zero.
    /// </summary>
    internal void Consume()
    {
        using var marker = files.CreateNew(Path.Combine(DirectoryPath,
            "owner-admission.lock"));
        marker.File.Flush(true);
        files.Verify(marker.File, Path.Combine(DirectoryPath,
            "owner-admission.lock"));
    }

    /// <summary>
    /// Wipes the arrays in place, so the body's key and snapshot are all zeros for any later use.
    /// </summary>
    internal static void Clear(ConsoleOwnerGameBootstrapBody body)
    {
        CryptographicOperations.ZeroMemory(body.BootstrapKey);
        CryptographicOperations.ZeroMemory(body.ProfileSnapshot);
    }

    private void Local(ConsoleOwnerBinding binding)
    {
        ConsoleOwnerJson.Validate(binding);
        // Root is compared with ordinal, case-sensitive string equality, unlike the
        // case-insensitive image check in Validate.
        if (binding.Root != paths.RootDirectory ||
            binding.UserSid != files.Sid.Value)
        {
            throw new InvalidDataException("Game bootstrap root/account differs.");
        }
    }

    private void RequireEntries(bool requireBootstrap)
    {
        files.RequireDirectory(DirectoryPath);
        // Take(4) bounds the enumeration: a fourth entry is enough to fail the check below.
        string[] names = Directory.EnumerateFileSystemEntries(DirectoryPath)
            .Take(4)
            .Select(Path.GetFileName).Select(static name => name!).ToArray();
        // The accepted sets are selection.json with bootstrap.json, optionally with the lock, or,
        // when requireBootstrap is false, selection.json alone or with the lock.
        if (names.Length is < 1 or > 3 ||
            !names.Contains("selection.json", StringComparer.Ordinal) ||
            requireBootstrap &&
            !names.Contains("bootstrap.json", StringComparer.Ordinal) ||
            names.Any(static name => name is not "selection.json" and not
                "bootstrap.json" and not "owner-admission.lock"))
        {
            throw new InvalidDataException(
                "Unknown or interrupted game bootstrap inventory.");
        }
        if (names.Contains("owner-admission.lock", StringComparer.Ordinal))
        {
            string marker = Path.Combine(DirectoryPath,
                "owner-admission.lock");
            ConsoleOwnerFileSafety.NoLinks(marker);
            using var stream = new FileStream(marker, FileMode.Open,
                FileAccess.Read, FileShare.Read);
            files.Verify(stream, marker);
            if (stream.Length != 0)
            {
                throw new InvalidDataException(
                    "Game bootstrap consume marker changed.");
            }
        }
    }

    /// <summary>
    /// The NUL separators keep root and admission ID from running together. A blob protected for
    /// one root or admission cannot be unprotected under another.
    /// </summary>
    private byte[] Entropy() => SHA256.HashData(Encoding.UTF8.GetBytes(
        "Peldedex.ConsoleOwner.GameBootstrap.v2\0" + paths.RootDirectory +
        '\0' + AdmissionId.ToString("N")));
}
