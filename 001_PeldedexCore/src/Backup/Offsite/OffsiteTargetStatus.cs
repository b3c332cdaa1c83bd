using Peldedex.Core.Backup;

namespace Peldedex.Core.Backup.Offsite;

/// <summary>
/// Estado de um destino fora de casa: se está ligado, a retenção, a última tentativa e o último
/// sucesso, o último problema, o que a última passagem enviou e removeu e, quando conhecidos, as
/// cópias guardadas, os bytes guardados, os servidores cobertos, a última cópia e o espaço livre.
/// </summary>
public sealed record OffsiteTargetStatus(
    OffsiteTargetKind Target, bool Enabled, int RetentionCount,
    DateTimeOffset? LastAttemptUtc, DateTimeOffset? LastSuccessUtc, string? LastProblem,
    int CopiesUploadedLastPass, int CopiesRemovedLastPass,
    int? CopiesStored = null, long? StoredBytes = null, int? ServersCovered = null,
    DateTimeOffset? LastCopyUtc = null, long? DriveFreeBytes = null);
