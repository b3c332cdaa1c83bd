using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Peldedex.Core.Licensing;
using Peldedex.Core.Paths;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Licensing;

/// <summary>
/// The installation's identity. One file names a key in the platform's key store; the
/// machine hash is derived from this PC's identifier and the salt kept in that file.
/// </summary>
public sealed class MachineBoundInstallationIdentity : IInstallationIdentity
{
    /// <summary>
    /// How long Get returns null after a failed load before trying again.
    /// </summary>
    public static readonly TimeSpan RetryAfterUnavailable = TimeSpan.FromSeconds(30);
    /// <summary>
    /// How long a named key must stay missing before the installation is re-created.
    /// </summary>
    public static readonly TimeSpan ConfirmMissingAfter = TimeSpan.FromMinutes(2);

    private const int Schema = 2;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly PeldedexPaths paths;
    private readonly IInstallationKeyStore keys;
    private readonly IMachineIdentifier machine;
    private readonly ILogger<MachineBoundInstallationIdentity>? logger;
    private readonly TimeProvider _time;
    private readonly object _sync = new();

    private InstallationHandle? _handle;
    private StoredInstallation? _stored;
    private DateTimeOffset _retryNotBefore = DateTimeOffset.MinValue;
    private DateTimeOffset? _missingSince;

    public MachineBoundInstallationIdentity(PeldedexPaths paths, IInstallationKeyStore keys,
                                            IMachineIdentifier machine,
                                            ILogger<MachineBoundInstallationIdentity>? logger = null,
                                            TimeProvider? time = null)
    {
        this.paths = paths;
        this.keys = keys;
        this.machine = machine;
        this.logger = logger;
        _time = time ?? TimeProvider.System;
    }

    public static string FilePath(PeldedexPaths paths) =>
        Path.Combine(paths.DataDirectory, "Secrets", "Licence", "installation.json");

    public string? LastUnavailableReason { get; private set; }

    public InstallationHandle? Get()
    {
        lock (_sync)
        {
            // Once a handle is obtained it is kept for the life of this instance; nothing here
            // resets it.
            if (_handle is not null) return _handle;
            // During the back-off after a failure, callers get null without touching the key store
            // or the file, so a broken store is asked at most every 30 seconds.
            if (_time.GetUtcNow() < _retryNotBefore) return null;

            try
            {
                _handle = LoadOrCreate();
                LastUnavailableReason = null;
            }
            catch (Exception e) when (e is InstallationUnavailableException
                                        or CryptographicException
                                        or IOException or UnauthorizedAccessException
                                        or PlatformNotSupportedException)
            {
                _retryNotBefore = _time.GetUtcNow() + RetryAfterUnavailable;
                // Only this class's own exception carries a readable reason; for the others the
                // type name stands in, so identical failures compare equal.
                var reason = e is InstallationUnavailableException u ? u.Message : e.GetType().Name;
                // Logging only when the reason changes keeps one persistent failure from writing a
                // warning every 30 seconds.
                if (!string.Equals(reason, LastUnavailableReason, StringComparison.Ordinal))
                    logger?.LogWarning("This PC's installation key is not available yet ({Reason}); " +
                                       "Peldedex tries again shortly and changes nothing meanwhile.", reason);
                LastUnavailableReason = reason;
                return null;
            }

            return _handle;
        }
    }

    public InstallationClaim? Unproven
    {
        get
        {
            lock (_sync)
            {
                // The claim needs this machine's identifier and the installation's own salt,
                // and never the key store.
                try
                {
                    var machineIdentifier = machine.Read();
                    if (string.IsNullOrEmpty(machineIdentifier)) return null;

                    var (state, stored) = Read();
                    // Anything short of a readable file with a parsable record yields no claim.
                    if (state != FileState.Ok || stored?.Record is null
                        || ReadRecord(stored.Record) is not { } booked)
                        return null;

                    var salt = Convert.FromBase64String(stored.Salt);
                    var claimedHash = PeldedexCaProof.MachineHash(salt, machineIdentifier);
                    // A record booked for a different machine hash gives no claim.
                    return string.Equals(booked.Machine, claimedHash, StringComparison.Ordinal)
                        ? new InstallationClaim(booked.Thumbprint, claimedHash)
                        : null;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                                         or FormatException)
                {
                    return null;
                }
            }
        }
    }

    public string? RegistrationRecord
    {
        get
        {
            lock (_sync)
            {
                // Get takes the same lock; the lock is re-entrant, so nesting it here is allowed.
                if (Get() is null) return null;
                return _stored?.Record;
            }
        }
    }

    public void SaveRegistration(string recordJson)
    {
        lock (_sync)
        {
            // A record is kept only while an identity is loaded, since it must be checked against
            // that identity.
            if (Get() is not { } installation || _stored is null) return;

            // A record under another installation's fingerprint or another machine is not
            // kept.
            if (ReadRecord(recordJson) is not { } booked
                || !string.Equals(booked.Thumbprint, installation.Thumbprint, StringComparison.Ordinal)
                || !string.Equals(booked.Machine, installation.MachineHash, StringComparison.Ordinal))
                return;

            // The previous record is overwritten without a kept copy of the file.
            _stored = _stored with { Record = recordJson };
            Write(_stored, keepPrevious: false);
        }
    }

    public void ForgetRegistration()
    {
        lock (_sync)
        {
            // With no record stored there is nothing to write.
            if (_stored?.Record is null) return;
            _stored = _stored with { Record = null };
            Write(_stored, keepPrevious: false);
        }
    }

    private InstallationHandle LoadOrCreate()
    {
        var machineIdentifier = machine.Read();
        if (string.IsNullOrEmpty(machineIdentifier))
            throw new InstallationUnavailableException("Windows gave no machine identifier");

        var (state, stored) = Read();

        // A valid file names a key by slot; the key's existence decides whether this is the
        // same PC.
        if (state == FileState.Ok && stored is not null)
        {
            if (keys.Open(stored.KeyName, stored.Provider) is { } key)
            {
                // The clock is cleared as soon as the key exists, even if it then fails to sign.
                _missingSince = null;

                // Existence alone is not usability: ask it to sign. A key that cannot is
                // unavailable like any other, the file left untouched.
                if (!CanSign(key))
                    throw new InstallationUnavailableException("the installation key did not sign");

                var thumbprint = PeldedexCaProof.Thumbprint(key.PublicKey);
                var machineHash = PeldedexCaProof.MachineHash(Convert.FromBase64String(stored.Salt),
                                                             machineIdentifier);

                // A record that does not parse is no registration at all and is dropped.
                var booked = stored.Record is not null ? ReadRecord(stored.Record) : null;
                // The cleared record is written back before the comparison below. With no record
                // left, the installation counts as the same one.
                if (stored.Record is not null && booked is null)
                {
                    stored = stored with { Record = null };
                    Write(stored, keepPrevious: false);
                }

                // Either no record, or a record matching both this key's thumbprint and this
                // machine's hash, keeps the current identity.
                if (booked is not { } record
                    || (string.Equals(record.Thumbprint, thumbprint, StringComparison.Ordinal)
                        && string.Equals(record.Machine, machineHash, StringComparison.Ordinal)))
                {
                    _stored = stored;
                    return new InstallationHandle(key, thumbprint, machineHash);
                }

                // The same key present here, booked for another machine: a copied home,
                // re-created like the copy it is.
                var copied = "this Peldedex home was registered on another PC";
                // A non-empty reason makes HandOver keep a copy of the current file.
                return HandOver(copied, machineIdentifier);
            }

            // A key that is not here is only believed gone once it has stayed missing for a
            // while; until then the file is left untouched.
            var now = _time.GetUtcNow();
            // The first miss starts the clock and later misses measure from it. For example, a
            // first miss at 10:00:00 still throws at 10:01:30, and the first attempt at or after
            // 10:02:00 hands over. The clock is cleared when the key is found again or a new
            // identity is written.
            var since = _missingSince ??= now;
            if (now - since < ConfirmMissingAfter)
                throw new InstallationUnavailableException(
                    "the key store does not have this installation's key " +
                    "(checking again before believing it)");
            return HandOver("the Windows key store has no key for this Peldedex home " +
                            "(it was copied from another PC or Windows account)", machineIdentifier);
        }

        // Absent, or not readable as an installation file: a new identity is minted instead.
        return HandOver(state == FileState.NotAnInstallationFile
            ? "the installation file is not readable as one"
            : "", machineIdentifier);
    }

    /// <summary>
    /// A new identity under a new key; a file that was there before is kept beside it.
    /// </summary>
    private InstallationHandle HandOver(string reason, string machineIdentifier)
    {
        var name = "Peldedex-" + Guid.NewGuid().ToString("N");
        var key = keys.Create(name);

        // A provider that created a key it cannot use is not an identity. Throwing leaves
        // every file exactly where it stands.
        if (!CanSign(key))
            throw new CryptographicException("The new installation key could not sign.");

        // A 32-byte salt is 44 base64 characters, inside the 16-byte minimum and 128-character
        // maximum that Read accepts.
        var salt = RandomNumberGenerator.GetBytes(32);
        _stored = new StoredInstallation(Schema, name, key.Provider, Convert.ToBase64String(salt),
                                         Record: null);

        // A file that was there is kept beside the new one; on a first start there is
        // nothing to keep.
        Write(_stored, keepPrevious: reason.Length > 0);

        // A fresh identity starts with no pending missing-key clock.
        _missingSince = null;

        if (reason.Length > 0)
            logger?.LogWarning("A new installation was started because {Reason}. " +
                               "The file it replaced was kept beside it. " +
                               "Key provider: {Provider}.", reason, key.Provider);
        else
            logger?.LogInformation("This PC's installation key was created. " +
                                   "Key provider: {Provider}.", key.Provider);

        return new InstallationHandle(key, PeldedexCaProof.Thumbprint(key.PublicKey),
                                      PeldedexCaProof.MachineHash(salt, machineIdentifier));
    }

    /// <summary>
    /// Signing is the only test that a key is usable: a slot can still hold an object after
    /// the provider behind it has vanished. The signature must verify under the key's own
    /// P-256 public half.
    /// </summary>
    private static bool CanSign(IInstallationKey key)
    {
        try
        {
            var probe = RandomNumberGenerator.GetBytes(32);
            var signature = key.Sign(probe);
            using var real = ECDsa.Create();
            real.ImportSubjectPublicKeyInfo(key.PublicKey, out _);
            // Besides verifying, the public half must be a 256-bit key, so a key of another size
            // fails the test even if it signs.
            return real.KeySize == 256
                   && real.VerifyData(probe, signature, HashAlgorithmName.SHA256,
                                      DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    private (FileState State, StoredInstallation? Stored) Read()
    {
        var path = FilePath(paths);
        // 16 KiB is the cap. A larger file counts as not an installation file and leads to a new
        // identity with the old file kept.
        if (!File.Exists(path)) return (FileState.Absent, null);

        // The file is unprotected, so its size is bounded before it is read as text.
        if (new FileInfo(path).Length > 16 * 1024)
            return (FileState.NotAnInstallationFile, null);

        // Read errors here are not caught, so they surface as unavailability in Get rather than as
        // a new identity.
        var text = File.ReadAllText(path);
        try
        {
            var stored = JsonSerializer.Deserialize<StoredInstallation>(text, Json);

            // A file whose fields are missing or out of bounds is not an installation file.
            return stored is { Schema: Schema } && stored is
                   {
                       // 128 base64 characters decode to at most 96 bytes, so the stack buffer
                       // always fits a salt that passed the length bound.
                       KeyName.Length: > 0 and <= 128,
                       Provider.Length: > 0 and <= 64,
                       Salt.Length: > 0 and <= 128
                   } && Convert.TryFromBase64String(stored.Salt, stackalloc byte[96], out var n)
                     && n >= 16
                ? (FileState.Ok, stored)
                : (FileState.NotAnInstallationFile, null);
        }
        catch (JsonException)
        {
            return (FileState.NotAnInstallationFile, null);
        }
    }

    private void Write(StoredInstallation stored, bool keepPrevious)
    {
        var file = FilePath(paths);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);

        if (keepPrevious && File.Exists(file))
        {
            var kept = Path.Combine(Path.GetDirectoryName(file)!,
                                    "installation.previous-" +
                                    _time.GetUtcNow().UtcDateTime.ToString("yyyyMMdd-HHmmss",
                                        System.Globalization.CultureInfo.InvariantCulture) + "-" +
                                    Guid.NewGuid().ToString("N")[..6] + ".json");
            // The name carries a UTC second stamp plus six GUID hex digits. With overwrite off, an
            // earlier kept copy is never replaced; a name clash would throw instead.
            File.Copy(file, kept, overwrite: false);
        }

        // Writing a temporary file, flushing it to disk and then moving it over the real one means
        // a reader sees either the whole old file or the whole new one.
        var temporary = file + ".tmp";
        using (var fs = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            fs.Write(JsonSerializer.SerializeToUtf8Bytes(stored, Json));
            fs.Flush(flushToDisk: true);
        }

        File.Move(temporary, file, overwrite: true);
    }

    private sealed record StoredInstallation(
        int Schema,
        string KeyName,      // a key-store slot name, not key material
        string Provider,
        string Salt,         // base64, the hashing salt: not key material either
        string? Record);     // the registration's signed record, or none yet

    private enum FileState
    {
        Absent,
        Ok,
        NotAnInstallationFile
    }

    /// <summary>
    /// Reads the installation thumbprint and machine hash out of a signed registration record,
    /// or null when the record does not parse.
    /// </summary>
    internal static (string Thumbprint, string Machine)? ReadRecord(string recordJson)
    {
        try
        {
            var outer = JsonSerializer.Deserialize<SignedDocument>(recordJson, Json);
            // At most 4096 base64 characters, about 3 KiB of JSON, and a nesting depth of 4 bound
            // what a stored or received record can make the parser do.
            if (outer?.Document is not { Length: > 0 and <= 4096 } b64) return null;
            using var doc = JsonDocument.Parse(Convert.FromBase64String(b64),
                                               new JsonDocumentOptions { MaxDepth = 4 });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("installation", out var i)
                || i.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("machine", out var m)
                || m.ValueKind != JsonValueKind.String) return null;
            // Both values were checked to be JSON strings, so GetString cannot return null here.
            return (i.GetString()!, m.GetString()!);
        }
        catch (Exception e) when (e is JsonException or FormatException)
        {
            return null;
        }
    }

    private sealed class InstallationUnavailableException(string message) : Exception(message);
}
