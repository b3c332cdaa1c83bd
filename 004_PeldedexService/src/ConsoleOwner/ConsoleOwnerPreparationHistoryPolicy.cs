using System.Security.Cryptography;
using Peldedex.Service.ConsoleOwnerGame;

namespace Peldedex.Service.ConsoleOwner;

/// <summary>
/// Rules of the console-owner preparation history; every refusal reads the same.
/// </summary>
internal static class ConsoleOwnerPreparationHistoryPolicy
{
    internal static InvalidDataException Invalid() => new("Console-owner preparation history is invalid.");

    /// <summary>
    /// A missing history is valid (a first admission). A present one names at least one earlier
    /// admission; every id is non-empty, admissions, sessions and attempts are each distinct, and
    /// none is the current admission or session. Stamps hold a plausible length and a lower-case
    /// SHA-256.
    /// </summary>
    internal static void Validate(ConsoleOwnerPreparationHistory? history, Guid admissionId, Guid sessionId)
    {
        if (history is null) return;
        if (history.Entries is not { Length: > 0 } entries || admissionId == Guid.Empty || sessionId == Guid.Empty)
            throw Invalid();
        var admissions = new HashSet<Guid>();
        var sessions = new HashSet<Guid>();
        var attempts = new HashSet<Guid>();
        foreach (var entry in entries)
        {
            if (entry is null || entry.AdmissionId == Guid.Empty || entry.SessionId == Guid.Empty ||
                entry.ArchiveAttemptId == Guid.Empty ||
                entry.AdmissionId == admissionId || entry.SessionId == sessionId ||
                !admissions.Add(entry.AdmissionId) || !sessions.Add(entry.SessionId) ||
                !attempts.Add(entry.ArchiveAttemptId))
                throw Invalid();
            RequireStamp(entry.Selection);
            RequireStamp(entry.Bootstrap);
            RequireStamp(entry.Receipt);
        }
    }

    /// <summary>
    /// SHA-256 of the body's canonical JSON. The serialized bytes hold the bootstrap key, so they
    /// are zeroed after hashing.
    /// </summary>
    internal static string BodySha256(ConsoleOwnerGameBootstrapBody body)
    {
        if (body is null) throw Invalid();
        byte[] bytes = ConsoleOwnerJson.Write(body);
        try { return ConsoleOwnerJson.Digest(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private static void RequireStamp(ConsoleOwnerPreparationFileStamp? stamp)
    {
        if (stamp is null || stamp.Length is < 2 or > 64 * 1024 || !ConsoleOwnerJson.Hash(stamp.Sha256))
            throw Invalid();
    }
}
