using Peldedex.Core.Backup;

namespace Peldedex.Core.Backup.Offsite;

/// <summary>
/// Estado da cópia fora de casa: a configuração, se há credenciais B2/S3 (só «presentes», nunca o
/// valor), a chave de cifra e quando foi exportada, a retenção por omissão, se uma passagem está a
/// correr, o estado de cada destino e, quando existe, o próximo instante de verificação.
/// </summary>
public sealed record OffsiteBackupStatus(
    OffsiteBackupConfiguration Configuration, bool HasB2Credentials,
    string? EncryptionKeyId, DateTimeOffset? KeysExportedUtc, int DefaultRetentionCount, bool PassRunning,
    IReadOnlyList<OffsiteTargetStatus> Targets, DateTimeOffset? NextCheckUtc = null,
    bool HasS3Credentials = false);

/// <summary>Cópia das chaves, pronta a descarregar.</summary>
public sealed record OffsiteKeysExport(string KeyId, string FileText);

/// <summary>As chaves a repor, isto é, o texto do ficheiro.</summary>
public sealed record RestoreOffsiteKeysPayload(string FileText);

/// <summary>«Guardar agora» de um destino em específico, ou de todos — nulo é «todos».</summary>
public sealed record RunOffsiteBackupsNowPayload(OffsiteTargetKind? Target);
