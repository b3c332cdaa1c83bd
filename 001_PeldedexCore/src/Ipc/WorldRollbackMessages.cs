namespace Peldedex.Core.Ipc;

/// <summary>
/// Payload del método <see cref="PipeOperation.RollBackWorld"/>. Acciona la reversión
/// manual de los datos de UN mundo concreto a un punto de reversión.
/// </summary>
public sealed record RollBackWorldPayload(Guid ProfileId, string PointId);

/// <summary>
/// Payload del método SaveWorldRollbackSettings: activa o desactiva la reversión periódica
/// de UN mundo.
/// </summary>
public sealed record WorldRollbackSettingsPayload(Guid ProfileId, bool Enabled);

/// <summary>
/// Un punto de reversión disponible y el momento en que se capturó.
/// </summary>
public sealed record WorldRollbackPointItem(string PointId, DateTimeOffset CapturedAtUtc);

/// <summary>
/// Resultado del método <see cref="PipeOperation.GetWorldRollback"/>: soporte del
/// save de un mundo, si su reversión periódica está activa (y los minutos
/// configurados), los puntos de reversión disponibles, detalle legible y, si los hay,
/// el último intento y el último problema.
/// </summary>
public sealed record WorldRollbackStatusResult(
    Guid ProfileId,
    bool Supported,
    bool Enabled,
    IReadOnlyList<WorldRollbackPointItem> Points,
    int IntervalMinutes,
    int KeepMinutes,
    string Detail,
    DateTimeOffset? LastAttemptUtc = null,
    string? LastProblem = null);

/// <summary>
/// Resultado del método <see cref="PipeOperation.RollBackWorld"/>: el punto de
/// reversión al que se revirtió, el instante al que se revirtió, la copia de
/// seguridad previa, el número de archivos restaurados, el reinicio y detalle legible.
/// </summary>
public sealed record RollBackWorldResult(
    string PointId,
    DateTimeOffset RolledBackToUtc,
    string SafetyBackupId,
    int FilesRestored,
    bool Restarted,
    string Detail);

