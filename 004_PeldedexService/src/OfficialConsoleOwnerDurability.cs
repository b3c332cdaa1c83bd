/*
 * Checks console-owner stopped-seal records before they are written, read or consumed. A body must
 * pass identity, history and terminal checks and fit 16 KiB. A protected envelope must carry
 * canonical base64 within 64 KiB. A consumption marker must match the body's digest and introduce
 * fresh admission and session ids. A lock-free attempt object keeps publish and consume calls in
 * order and falls into Refusing on any call out of turn. Nearby helpers require an exact stopped
 * status, wrap a frozen launch plan, turn canonical drive paths into extended form and probe for
 * running WindRose servers.
 */
using Peldedex.Core.Runtime;
using Microsoft.Win32.SafeHandles;
using System.Buffers;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Peldedex.Service;

/// <summary>
/// Marker for a consumed seal, tying the body's digest to the admission id and binding that follow
/// it.
/// </summary>
internal sealed record ConsoleOwnerStoppedSealConsumption(int Revision, Guid SealId,
    string BodySha256, Guid NextAdmissionId, ConsoleOwnerBinding NextBinding);

internal static class ConsoleOwnerStoppedSealPolicy
{
    internal const int MaximumBodyBytes = 16 * 1024;
    internal const int MaximumProtectedBytes = 64 * 1024;
    internal const int MaximumEntries = 32;
    internal const string BodyDomain = "Peldedex.ConsoleOwner.StoppedSeal.Body.v1";
    internal const string ConsumptionDomain = "Peldedex.ConsoleOwner.StoppedSeal.Consumption.v1";

    internal static void Validate(ConsoleOwnerStoppedSealBody body)
    {
        // Rejects any revision but 1, an empty seal id, a seal id equal to the profile id, and a
        // ProfileSha256 that fails the hash-format check.
        if (body is null || body.Revision != 1 || body.SealId == Guid.Empty || body.Binding is null ||
            body.SealId == body.Binding.ProfileId || !ConsoleOwnerJson.Hash(body.ProfileSha256) ||
            body.History is null || body.Terminal is null) throw Invalid();
        ConsoleOwnerJson.Validate(body.Binding);
        ConsoleOwnerPreparationHistoryPolicy.Validate(body.History, body.SealId, body.SealId);
        // Exactly one history entry may belong to the binding's session; its receipt hash must
        // equal the terminal's receipt hash.
        ConsoleOwnerPreparationHistoryEntry[] sessions = body.History.Entries
            .Where(e => e.SessionId == body.Binding.SessionId).ToArray();
        ConsoleOwnerStoppedSealTerminal t = body.Terminal;
        // The seal id and the four terminal ids must all be non-empty and pairwise distinct, so
        // Distinct must yield 5; the receipt revision must be at least 4.
        if (sessions.Length != 1 || t.RunId == Guid.Empty || t.PlanId == Guid.Empty ||
            t.StopRequestId == Guid.Empty || t.ResourceTicketId == Guid.Empty ||
            new[] { body.SealId, t.RunId, t.PlanId, t.StopRequestId, t.ResourceTicketId }.Distinct().Count() != 5 ||
            t.ReceiptRevision < 4 || !ConsoleOwnerJson.Hash(t.OwnerEpoch) ||
            !ConsoleOwnerJson.Hash(t.ReceiptSha256) || t.ReceiptSha256 != sessions[0].Receipt.Sha256 ||
            t.SaveState != ConsoleOwnerReceiptSaveState.NotConfigured) throw Invalid();
    }

    internal static byte[] WriteBounded(ConsoleOwnerStoppedSealBody body)
    {
        // Validation comes before serialization, so an invalid body is never turned into bytes.
        Validate(body);
        byte[] bytes = ConsoleOwnerJson.Write(body);
        if (bytes.Length <= MaximumBodyBytes) return bytes;
        // Oversized output is wiped before the throw, so the serialized body does not stay in
        // memory.
        CryptographicOperations.ZeroMemory(bytes);
        throw Invalid();
    }

    internal static ConsoleOwnerStoppedSealBody ReadBounded(byte[]? bytes)
    {
        // The length bounds are checked before parsing, and the parser is given the same 16 KiB
        // cap.
        if (bytes is null || bytes.Length is < 2 or > MaximumBodyBytes) throw Invalid();
        ConsoleOwnerStoppedSealBody body = ConsoleOwnerJson.Read<ConsoleOwnerStoppedSealBody>(bytes, MaximumBodyBytes);
        // A deserialized body must obey the same rules as one being written.
        Validate(body);
        return body;
    }

    /// <summary>
    /// Checks only the envelope's shape and encoding; the protected payload is decoded only to
    /// measure it, then zeroed.
    /// </summary>
    internal static void ValidateProtected(ConsoleOwnerStoppedSealProtected envelope)
    {
        if (envelope is null || envelope.Revision != 1 || envelope.SealId == Guid.Empty ||
            envelope.Binding is null || envelope.ProtectedBody is null ||
            envelope.ProtectedBody.Length is < 4 or > MaximumProtectedBytes) throw Invalid();
        ConsoleOwnerJson.Validate(envelope.Binding);
        byte[]? bytes = null;
        try
        {
            bytes = Convert.FromBase64String(envelope.ProtectedBody);
            // Re-encoding must reproduce the exact string, which rejects non-canonical base64.
            // Example: "QQ==" passes the 4-character minimum but decodes to 1 byte, below the
            // 2-byte minimum, so it is refused.
            if (bytes.Length is < 2 or > MaximumProtectedBytes ||
                Convert.ToBase64String(bytes) != envelope.ProtectedBody) throw Invalid();
        }
        catch (FormatException) { throw Invalid(); }
        finally { if (bytes is not null) CryptographicOperations.ZeroMemory(bytes); }
    }

    internal static void ValidateConsumption(ConsoleOwnerStoppedSealConsumption? marker,
        ConsoleOwnerStoppedSealBody body)
    {
        // The body is reserialized through WriteBounded, which validates it first, and the digest
        // is taken of those bytes. The bytes are wiped even if hashing throws.
        byte[] bytes = WriteBounded(body);
        string hash;
        try { hash = ConsoleOwnerJson.Digest(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
        // The marker must match the revision, seal and digest. Its next admission id and next
        // session id must be non-empty and differ from each other, from the seal id and from the
        // current session. The next binding may differ from the body's binding only in SessionId.
        // No history entry may already use either new id as an admission, session or
        // archive-attempt id.
        if (marker is null || marker.Revision != 1 || marker.SealId != body.SealId ||
            marker.BodySha256 != hash || marker.NextAdmissionId == Guid.Empty ||
            marker.NextAdmissionId == body.SealId || marker.NextBinding is null ||
            marker.NextBinding.SessionId == body.SealId || marker.NextBinding.SessionId == body.Binding.SessionId ||
            marker.NextBinding.SessionId == Guid.Empty || marker.NextAdmissionId == marker.NextBinding.SessionId ||
            marker.NextBinding with { SessionId = body.Binding.SessionId } != body.Binding ||
            body.History.Entries.Any(e => e.AdmissionId == marker.NextAdmissionId ||
                e.SessionId == marker.NextAdmissionId || e.ArchiveAttemptId == marker.NextAdmissionId ||
                e.AdmissionId == marker.NextBinding.SessionId || e.SessionId == marker.NextBinding.SessionId ||
                e.ArchiveAttemptId == marker.NextBinding.SessionId)) throw Invalid();
        // Runs last because NextBinding is known to be non-null only after the check above.
        ConsoleOwnerJson.Validate(marker.NextBinding);
    }
    internal static byte[] BodyEntropy(ConsoleOwnerBinding binding, Guid seal) =>
        Entropy(BodyDomain, binding, seal);
    internal static byte[] ConsumptionEntropy(ConsoleOwnerBinding binding, Guid seal) =>
        Entropy(ConsumptionDomain, binding, seal);
    /// <summary>
    /// Builds domain, NUL, binding hash, NUL, and the seal in "N" format (32 hex digits, no
    /// hyphens). Because the domains differ, body and consumption entropy differ for the same
    /// binding and seal.
    /// </summary>
    private static byte[] Entropy(string domain, ConsoleOwnerBinding binding, Guid seal)
    {
        ConsoleOwnerJson.Validate(binding);
        if (seal == Guid.Empty) throw Invalid();
        return Encoding.UTF8.GetBytes($"{domain}\0{ConsoleOwnerJson.BindingHash(binding)}\0{seal:N}");
    }
    /// <summary>
    /// Every failure shares one exception type and message, so callers cannot tell which check
    /// failed.
    /// </summary>
    internal static InvalidDataException Invalid() => new(
        "Original stopped-seal provenance is incomplete, changed or uncertain.");
}

internal sealed class ConsoleOwnerStoppedSealAttempt
{
    /// <summary>
    /// Held as an int so Interlocked and Volatile can act on it; Stage casts it back to the enum.
    /// </summary>
    private int stage;
    internal ConsoleOwnerStoppedSealStage Stage =>
        (ConsoleOwnerStoppedSealStage)Volatile.Read(ref stage);
    internal void BeginPublish() => Advance(ConsoleOwnerStoppedSealStage.Reserved,
        ConsoleOwnerStoppedSealStage.Publishing);
    internal void CompletePublish() => Advance(ConsoleOwnerStoppedSealStage.Publishing,
        ConsoleOwnerStoppedSealStage.Published);
    internal void BeginConsume() => Advance(ConsoleOwnerStoppedSealStage.Published,
        ConsoleOwnerStoppedSealStage.Consuming);
    internal void CompleteConsume() => Advance(ConsoleOwnerStoppedSealStage.Consuming,
        ConsoleOwnerStoppedSealStage.Consumed);
    /// <summary>
    /// Overwrites whatever stage is current, including Consumed.
    /// </summary>
    internal void Refuse() => Interlocked.Exchange(ref stage, (int)ConsoleOwnerStoppedSealStage.Refusing);
    /// <summary>
    /// The compare-exchange moves forward only from the expected stage. Any other stage forces
    /// Refusing and throws. Since no transition expects Refusing, every later Begin or Complete
    /// call also fails.
    /// </summary>
    private void Advance(ConsoleOwnerStoppedSealStage expected, ConsoleOwnerStoppedSealStage next)
    {
        if (Interlocked.CompareExchange(ref stage, (int)next, (int)expected) == (int)expected) return;
        Refuse();
        throw ConsoleOwnerStoppedSealPolicy.Invalid();
    }
}

internal static class ConsoleOwnerStoppedSealRuntimePolicy
{
    /// <summary>
    /// The observation must pass the validator with no errors and compare equal to a Stopped status
    /// for this profile built with its own timestamp. Only UpdatedAtUtc may vary; any other
    /// difference is rejected.
    /// </summary>
    internal static void RequireExactStopped(Guid profileId, ServerStatus actualObservation)
    {
        if (profileId == Guid.Empty || actualObservation is null ||
            ServerStatusValidator.Validate(actualObservation).Count != 0 ||
            actualObservation != ServerStatus.Stopped(profileId, actualObservation.UpdatedAtUtc))
            throw ConsoleOwnerStoppedSealPolicy.Invalid();
    }
}

/// <summary>
/// Exposes a frozen plan's launch fields. Its three actions call the plan's Recheck, ClaimOnce and
/// ReleaseAfterProvenExit, captured as delegates in FromOfficial.
/// </summary>
internal sealed class ConsoleOwnerVerifiedLaunchToken
{
    private readonly Action _recheck;
    private readonly Action _claim;
    private readonly Action _releaseAfterProvenExit;
    internal Guid RunId { get; }
    internal string Executable { get; }
    internal string WorkingDirectory { get; }
    internal string CommandLine { get; }
    internal string EnvironmentBlock { get; }
    internal int WindowsSession { get; }
    internal ConsoleOwnerGameFileIdentity FileIdentity { get; }
    private ConsoleOwnerVerifiedLaunchToken(Guid runId, string executable, string workingDirectory,
        string commandLine, string environmentBlock, int windowsSession,
        ConsoleOwnerGameFileIdentity fileIdentity, Action recheck, Action claim,
        Action releaseAfterProvenExit)
    {
        RunId = runId; Executable = executable; WorkingDirectory = workingDirectory;
        CommandLine = commandLine; EnvironmentBlock = environmentBlock; WindowsSession = windowsSession;
        FileIdentity = fileIdentity; _recheck = recheck; _claim = claim;
        _releaseAfterProvenExit = releaseAfterProvenExit;
    }
    internal void Recheck() => _recheck();
    internal void ClaimOnce() => _claim();
    internal void ReleaseAfterProvenExit() => _releaseAfterProvenExit();
    internal static ConsoleOwnerVerifiedLaunchToken FromOfficial(ConsoleOwnerFrozenLaunchPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return new(plan.RunId, plan.Executable, plan.WorkingDirectory, plan.CommandLine,
            plan.EnvironmentBlock, plan.Binding.WindowsSession, plan.FileIdentity, plan.Recheck,
            plan.ClaimOnce, plan.ReleaseAfterProvenExit);
    }
}

internal static class ConsoleOwnerWindowsPath
{
    internal const int MaximumLogicalCharacters = 32_760;

    /// <summary>
    /// Example: "C:\Games\Server" becomes "\\?\C:\Games\Server". Only a drive letter, colon and
    /// backslash start is accepted, with no '/' or control characters and at most 32,760
    /// characters.
    /// </summary>
    internal static string ToExtended(string logical)
    {
        if (logical is not { Length: >= 3 and <= MaximumLogicalCharacters } ||
            !char.IsAsciiLetter(logical[0]) || logical[1] != ':' || logical[2] != '\\' ||
            logical.Contains('/') || logical.Any(char.IsControl))
            throw new InvalidDataException("Console-owner Win32 path must be a canonical local drive path.");
        try
        {
            // The path must already equal its own GetFullPath result, so any spelling that
            // normalization would change is refused.
            if (!Path.IsPathFullyQualified(logical) || Path.GetFullPath(logical) != logical)
                throw new InvalidDataException("Console-owner Win32 path must not contain relative or alternate spelling.");
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new InvalidDataException("Console-owner Win32 path is not canonical.");
        }
        // A bare root such as "C:\" has no components to check.
        if (logical.Length > 3)
            foreach (string component in logical[3..].Split('\\'))
            {
                // A trailing backslash or doubled separator yields an empty component, which the
                // 1–255 length rule rejects.
                if (component.Length is < 1 or > 255 || component is "." or ".." ||
                    component.EndsWith(' ') || component.EndsWith('.') ||
                    component.Any(static c => c is '"' or '*' or ':' or '<' or '>' or '?' or '|'))
                    throw new InvalidDataException("Console-owner Win32 path component is unsafe.");
                // The device name is the text before the first dot, with trailing spaces trimmed
                // and uppercased. "nul.txt" gives "NUL" and "com1.log" gives "COM1", and both are
                // rejected.
                string device = component.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
                if (device is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" ||
                    (device.Length == 4 && (device.StartsWith("COM", StringComparison.Ordinal) ||
                        device.StartsWith("LPT", StringComparison.Ordinal)) &&
                        (char.IsAsciiDigit(device[3]) || device[3] is '¹' or '²' or '³')))
                    throw new InvalidDataException("Console-owner Win32 device component is unavailable.");
            }
        return @"\\?\" + logical;
    }
}

internal sealed class SystemWindRoseProcessQuery : IWindRoseProcessQuery
{
    private static readonly string[] ProcessNames = ["WindroseServer", "WindroseServer-Win64-Shipping"];

    public bool IsAnyServerRunning()
    {
        try
        {
            // Returns true at the first process of either name that has not exited; each Process
            // is disposed whether or not it matches.
            foreach (string name in ProcessNames)
            foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcessesByName(name))
                using (process) { if (!process.HasExited) return true; }
            return false;
        }
        catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            throw new InvalidOperationException("Peldedex could not verify that every WindRose server process is stopped.", error);
        }
    }
}
