/*
 * Keeps the one-use console-owner admission state in a per-admission directory under the runtime
 * folder. ConsoleOwnerStatusBudgets fixes three millisecond deadlines relative to the issue tick.
 * ConsoleOwnerStatusClock feeds GetTickCount64 readings through those deadlines, refuses clock
 * regression and latches any failure. ConsoleOwnerBootstrapStore reads the selection binding,
 * writes and reads a DPAPI-protected bootstrap and a protected failure diagnostic, records the
 * launched owner and the status result, and marks consumption with a lock file. Reads of the
 * bootstrap and the diagnostic re-check schema, admission id and binding against the current
 * selection.
 */
using System.Security.Cryptography;
using System.Text;
using Peldedex.Core.Paths;
using Peldedex.Service.ConsoleOwner;

namespace Peldedex.Service;

/// <summary>
/// Deadlines are absolute tick values set 30000, 60000 and 120000 ms after Issued.
/// </summary>
internal sealed record ConsoleOwnerStatusBudgets(
    ulong Issued,
    ulong AdmissionDeadline,
    ulong HelperDeadline,
    ulong CheckDeadline)
{
    /// <summary>
    /// The bound is ulong.MaxValue minus 120000 (TicksPerSecond * 120 / TicksPerMillisecond), so
    /// the largest offset can be added without wrapping.
    /// </summary>
    internal static ConsoleOwnerStatusBudgets Create(ulong now) =>
        now <= ulong.MaxValue - TimeSpan.TicksPerSecond * 120 / TimeSpan.TicksPerMillisecond
            ? new ConsoleOwnerStatusBudgets(
                now, now + 30000, now + 60000, now + 120000)
            : throw new InvalidDataException("Console-owner original budget overflow.");

    internal void Validate()
    {
        var maximum = ulong.MaxValue - TimeSpan.TicksPerSecond * 120 / TimeSpan.TicksPerMillisecond;
        // A deserialized copy is rejected if any deadline is not exactly its fixed offset from
        // Issued, so an altered deadline cannot lengthen the budget.
        if (Issued > maximum || AdmissionDeadline != Issued + 30000
            || HelperDeadline != Issued + 60000 || CheckDeadline != Issued + 120000)
        {
            throw new InvalidDataException("Console-owner original absolute budgets changed.");
        }
    }

    internal int Remaining(ulong now, ulong deadline)
    {
        Validate();
        // Only the three bound deadlines are accepted, and a reading earlier than Issued counts as
        // a clock change. For example, with Issued 1000, now 1500 and HelperDeadline 61000, the
        // result is 59500 ms. At now 61000 or later, a TimeoutException is thrown.
        if ((deadline != AdmissionDeadline && deadline != HelperDeadline
                && deadline != CheckDeadline) || now < Issued)
        {
            throw new InvalidDataException("Console-owner budget clock/binding changed.");
        }
        return now < deadline
            ? checked((int)(deadline - now))
            : throw new TimeoutException("Console-owner original absolute budget expired.");
    }
}

/// <summary>Monotonic clock gate; the absolute state remains immutable.</summary>
internal sealed class ConsoleOwnerStatusClock
{
    /// <summary>
    /// GetTickCount64 returns milliseconds since boot, which is the unit the budgets use. The
    /// import is loaded only from System32.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetTickCount64")]
    [System.Runtime.InteropServices.DefaultDllImportSearchPaths(
        System.Runtime.InteropServices.DllImportSearchPath.System32)]
    internal static extern ulong Now();

    /// <summary>
    /// _highWater holds the latest accepted reading and starts at Issued. _failed latches after the
    /// first validation or timeout failure.
    /// </summary>
    private ulong _highWater;
    private bool _failed;

    public ConsoleOwnerStatusClock(ConsoleOwnerStatusBudgets budgets)
    {
        _highWater = budgets.Issued;
        Budgets = budgets;
    }

    internal ConsoleOwnerStatusBudgets Budgets { get; }

    internal int Remaining(ulong now, ulong deadline)
    {
        // Once the clock has failed, every later call throws without checking the reading, so a
        // regression or an expiry cannot be retried away.
        if (_failed)
        {
            throw new InvalidDataException("Console-owner original budget is held after a clock failure.");
        }
        try
        {
            if (now < _highWater)
            {
                throw new InvalidDataException("Console-owner counter regressed within its original budget.");
            }
            var result = Budgets.Remaining(now, deadline);
            // The high-water mark advances only after the budget check has passed.
            _highWater = now;
            return result;
        }
        catch (Exception exception) when (exception is InvalidDataException or TimeoutException)
        {
            _failed = true;
            throw;
        }
    }

    internal CancellationTokenSource Deadline(ulong deadline, CancellationToken token)
    {
        // Takes a fresh clock reading and links it to the caller's token, so cancellation happens
        // when either the token fires or the remaining budget runs out. The returned source is not
        // disposed here.
        var remaining = Remaining(Now(), deadline);
        var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        linked.CancelAfter(remaining);
        return linked;
    }
}

/// <summary>
/// Plain bootstrap tuple; the store writes it to disk only after DPAPI protection.
/// </summary>
internal sealed record ConsoleOwnerBootstrap(
    int SchemaVersion,
    Guid AdmissionId,
    ConsoleOwnerBinding Binding,
    ConsoleOwnerProcessIdentity ExpectedService,
    ConsoleOwnerStatusBudgets Budgets);

/// <summary>
/// Disk envelope shared by the bootstrap and the failure diagnostic: a schema number plus the
/// base64 of the DPAPI output.
/// </summary>
internal sealed record ConsoleOwnerProtectedBootstrap(int SchemaVersion, string ProtectedBody);

/// <summary>Creates one private panel authority and proves its one-use owner admission handshake.</summary>
internal sealed class ConsoleOwnerBootstrapStore
{
    /// <summary>
    /// MaximumBodyBytes bounds plain bodies. The protected bootstrap file itself is read and
    /// written with a 64 KiB bound.
    /// </summary>
    private const int MaximumBodyBytes = 16 * 1024;
    private readonly PeldedexPaths _paths;
    private readonly ConsoleOwnerPrivateFiles _files;

    internal string DirectoryPath { get; }
    internal Guid AdmissionId { get; }

    internal ConsoleOwnerBootstrapStore(PeldedexPaths paths, Guid admissionId)
    {
        if (admissionId == Guid.Empty) throw new InvalidDataException("Console-owner admission absent.");
        _paths = paths;
        _files = new ConsoleOwnerPrivateFiles(paths);
        AdmissionId = admissionId;
        // Each admission gets its own directory, named by the id in N form (32 hex digits, no
        // hyphens).
        DirectoryPath = Path.Combine(
            paths.RuntimeDirectory, "ConsoleOwners", "Admissions", admissionId.ToString("N"));
    }

    internal ConsoleOwnerBinding ReadSelection()
    {
        // The selection is read with the body bound. It must then match this root and the file
        // helper's account SID.
        var binding = ConsoleOwnerJson.Read<ConsoleOwnerBinding>(_files.ReadPrivate(
            Path.Combine(DirectoryPath, "selection.json"), MaximumBodyBytes), MaximumBodyBytes);
        ValidateBinding(binding);
        return binding;
    }

    internal void WriteBootstrap(ConsoleOwnerBootstrap value, ulong now)
    {
        Validate(value, now);
        var plain = ConsoleOwnerJson.Write(value);
        if (plain.Length > MaximumBodyBytes)
            throw new InvalidDataException("Console-owner bootstrap body exceeded bound.");
        // CurrentUser scope, combined with entropy tied to the root and admission id, means only
        // the same account can unprotect it, and only for this admission and root.
        var protectedBytes = ProtectedData.Protect(plain, Entropy(), DataProtectionScope.CurrentUser);
        _files.WriteNew(Path.Combine(DirectoryPath, "bootstrap.json"), ConsoleOwnerJson.Write(
            new ConsoleOwnerProtectedBootstrap(1, Convert.ToBase64String(protectedBytes))), 64 * 1024);
    }

    internal ConsoleOwnerBootstrap ReadBootstrap(ulong now)
    {
        var payload = ConsoleOwnerJson.Read<ConsoleOwnerProtectedBootstrap>(
            _files.ReadPrivate(Path.Combine(DirectoryPath, "bootstrap.json"), 64 * 1024), 64 * 1024);
        // The encoded body must be 32 to 32768 characters long before any decoding is tried.
        if (payload.SchemaVersion != 1 || payload.ProtectedBody?.Length is not (>= 32 and <= 32768))
        { throw new InvalidDataException("Console-owner protected bootstrap invalid."); }
        byte[] plain;
        try
        {
            var protectedBytes = Convert.FromBase64String(payload.ProtectedBody);
            // Re-encoding and comparing rejects base64 that decodes but is not in canonical form,
            // such as text with embedded whitespace. Decoding failures and DPAPI failures,
            // including wrong entropy, surface as InvalidDataException.
            if (Convert.ToBase64String(protectedBytes) != payload.ProtectedBody)
            {
                throw new InvalidDataException("Console-owner protected encoding noncanonical.");
            }
            plain = ProtectedData.Unprotect(
                protectedBytes, Entropy(), DataProtectionScope.CurrentUser);
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        { throw new InvalidDataException("Console-owner bootstrap authority unavailable."); }
        // The decrypted bytes are zeroed in finally, whether parsing and validation succeed or
        // throw.
        try
        {
            var value = ConsoleOwnerJson.Read<ConsoleOwnerBootstrap>(
                plain, MaximumBodyBytes);
            Validate(value, now);
            return value;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    internal void Consume()
    {
        // Creating the lock file marks the admission as consumed. The file is flushed through to
        // disk and then verified against its path.
        using var stream = _files.CreateNew(Path.Combine(
            DirectoryPath, "owner-admission.lock"));
        stream.File.Flush(true);
        _files.Verify(stream.File, Path.Combine(DirectoryPath, "owner-admission.lock"));
    }

    internal void WriteResult(ConsoleOwnerStatus status)
        => _files.WriteNew(Path.Combine(DirectoryPath, "status-result.json"),
            ConsoleOwnerJson.Write(status), 64 * 1024);

    internal void WriteLaunchedOwner(ConsoleOwnerProcessIdentity owner)
    {
        // The owner identity is validated before it is serialized.
        ConsoleOwnerJson.Validate(owner);
        _files.WriteNew(Path.Combine(DirectoryPath, "launched-owner.json"),
            ConsoleOwnerJson.Write(owner), MaximumBodyBytes);
    }

    internal void WriteStatusFailure(
        ConsoleOwnerBootstrap expected, ConsoleOwnerStatusFailureSnapshot failure)
    {
        if (expected?.Budgets is null)
        { throw new InvalidDataException("Console-owner diagnostic bootstrap absent."); }
        // Validating at Issued checks structure without reading the live clock, so an admission
        // deadline that has already passed does not stop the failure being recorded.
        Validate(expected, expected.Budgets.Issued);
        // The caller's copy must equal, by record equality, the bootstrap stored on disk and the
        // current selection binding. This ties the diagnostic to the live admission.
        if (ReadBootstrap(expected.Budgets.Issued) != expected
            || ReadSelection() != expected.Binding)
        {
            throw new InvalidDataException(
                "Console-owner diagnostic bootstrap/binding changed.");
        }
        ConsoleOwnerStatusFailureTrace.Validate(failure);
        var plain = ConsoleOwnerJson.Write(new ConsoleOwnerStatusFailureRecord(
            1, AdmissionId, expected.Binding.ProfileId, expected.Binding.SessionId,
            ConsoleOwnerJson.BindingHash(expected.Binding),
            expected.Binding.NativeGenerationSha256, failure));
        try
        {
            // The plain diagnostic is capped at 2048 bytes and its envelope at 4096. The separate
            // entropy means a diagnostic cannot be unprotected as a bootstrap, and a bootstrap
            // cannot be unprotected as a diagnostic.
            if (plain.Length > 2048)
            { throw new InvalidDataException("Console-owner diagnostic body exceeded bound."); }
            var protectedBytes = ProtectedData.Protect(
                plain, StatusFailureEntropy(), DataProtectionScope.CurrentUser);
            _files.WriteNew(Path.Combine(DirectoryPath, "failure-phase.json"),
                ConsoleOwnerJson.Write(new ConsoleOwnerProtectedBootstrap(
                    1, Convert.ToBase64String(protectedBytes))), 4096);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    internal ConsoleOwnerStatusFailureRecord ReadStatusFailure()
    {
        var payload = ConsoleOwnerJson.Read<ConsoleOwnerProtectedBootstrap>(
            _files.ReadPrivate(Path.Combine(DirectoryPath, "failure-phase.json"), 4096), 4096);
        // An encoded length of 32 to 4000 characters keeps the body within the 4096-byte file
        // bound.
        if (payload.SchemaVersion != 1
            || payload.ProtectedBody?.Length is not (>= 32 and <= 4000))
        { throw new InvalidDataException("Console-owner protected diagnostic invalid."); }
        byte[] plain;
        try
        {
            var protectedBytes = Convert.FromBase64String(payload.ProtectedBody);
            if (Convert.ToBase64String(protectedBytes) != payload.ProtectedBody)
            { throw new InvalidDataException("Console-owner diagnostic encoding noncanonical."); }
            plain = ProtectedData.Unprotect(
                protectedBytes, StatusFailureEntropy(), DataProtectionScope.CurrentUser);
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        { throw new InvalidDataException("Console-owner diagnostic unavailable."); }
        try
        {
            var record = ConsoleOwnerJson.Read<ConsoleOwnerStatusFailureRecord>(plain, 2048);
            var current = ReadSelection();
            // The record is checked against the current selection rather than the bootstrap.
            // Admission id, profile, session, binding hash and native generation hash must all
            // still match.
            if (record.SchemaVersion != 1 || record.AdmissionId != AdmissionId
                || record.ProfileId != current.ProfileId || record.SessionId != current.SessionId
                || record.BindingSha256 != ConsoleOwnerJson.BindingHash(current)
                || record.NativeGenerationSha256 != current.NativeGenerationSha256)
            { throw new InvalidDataException("Console-owner diagnostic binding changed."); }
            ConsoleOwnerStatusFailureTrace.Validate(record.Failure);
            return record;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    internal void Validate(ConsoleOwnerBootstrap value, ulong now)
    {
        if (value is null || value.SchemaVersion != 1 || value.AdmissionId != AdmissionId
            || value.Budgets is null)
            throw new InvalidDataException("Console-owner bootstrap tuple invalid.");
        ValidateBinding(value.Binding);
        ConsoleOwnerJson.Validate(value.ExpectedService);
        // The expected Service must run in the binding's Windows session and must have the image
        // App/Service/Peldedex.Service.exe under the root, compared case-insensitively.
        if (value.ExpectedService.WindowsSession != value.Binding.WindowsSession
            || !string.Equals(value.ExpectedService.Image,
                Path.Combine(_paths.RootDirectory, "App", "Service", "Peldedex.Service.exe"),
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Console-owner bootstrap Service identity invalid.");
        // This final check means Validate throws TimeoutException once now reaches
        // AdmissionDeadline.
        value.Budgets.Remaining(now, value.Budgets.AdmissionDeadline);
    }

    private void ValidateBinding(ConsoleOwnerBinding binding)
    {
        ConsoleOwnerJson.Validate(binding);
        // The root is compared with ordinal string equality, so a root that differs only in case
        // fails.
        if (binding.Root != _paths.RootDirectory || binding.UserSid != _files.Sid.Value)
            throw new InvalidDataException("Console-owner bootstrap root/account mismatch.");
    }

    /// <summary>
    /// The purpose label, root and admission id are joined with NUL separators and hashed with
    /// SHA-256 to form the 32-byte DPAPI entropy.
    /// </summary>
    private byte[] Entropy() => SHA256.HashData(Encoding.UTF8.GetBytes(
        "Peldedex.ConsoleOwner.Bootstrap.v1\0" + _paths.RootDirectory + "\0" + AdmissionId.ToString("N")));

    private byte[] StatusFailureEntropy() => SHA256.HashData(Encoding.UTF8.GetBytes(
        "Peldedex.ConsoleOwner.StatusFailure.v1\0" + _paths.RootDirectory + "\0" + AdmissionId.ToString("N")));
}
