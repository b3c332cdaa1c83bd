using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;

using Peldedex.Core.Configuration;
using Peldedex.Core.ProcessManagement;
using Peldedex.Core.Runtime;

namespace Peldedex.Core.Ipc;
/// <summary>
///     Указывает, какой мир дублируется в новый GameServer.
/// </summary>
public enum DuplicateWorldChoice
{
    /// <summary>
    ///     Последний успешный bootstrap-бэкап мира.
    /// </summary>
    LatestBackup = 0,

    /// <summary>
    ///     Последний экспорт мира из списка экспортов.
    /// </summary>
    LatestExport = 1,

    /// <summary>
    ///     Явно выбранный архив экспорта.
    /// </summary>
    SpecifiedExport = 2,
}

/// <summary>
///     Параметры дублирования GameServer-профиля.
/// </summary>
/// <param name="SourceProfileId">
///     Профиль-источник, из которого копируются файлы сервера.
/// </param>
/// <param name="ServerName">
///     Имя нового профиля и имя загружаемого сервером мира.
/// </param>
/// <param name="World">
///     Источник мира: актуальный бэкап или экспорт.
/// </param>
/// <param name="CopySettings">
///     Копировать пользовательские настройки.
/// </param>
/// <param name="CopyMods">
///     Копировать моды.
/// </param>
/// <param name="Settings">
///     Набор ключей и значений настроек для нового профиля.
/// </param>
/// <param name="OwnGameFiles">
///     Использовать собственную копию игровых файлов вместо общей.
/// </param>
public sealed record DuplicateGameServerPayload(
    Guid SourceProfileId,
    string ServerName,
    DuplicateWorldChoice World = DuplicateWorldChoice.LatestBackup,
    bool CopySettings = true,
    bool CopyMods = true,
    IReadOnlyDictionary<string, string>? Settings = null,
    bool OwnGameFiles = false);

/// <summary>
///     Результат дублирования GameServer-профиля.
/// </summary>
public sealed record DuplicateGameServerResult(
    ServerProfile Profile,
    bool GameFilesCopied,
    bool WorldCopied,
    bool ModsCopied,
    string Message,
    bool GameFilesShared = false);

/// <summary>
///     Постоянный portable-путь для клиентского скачивания.
/// </summary>
public sealed record FileDownloadDescriptor(
    string FileName,
    string PortableRelativePath,
    long SizeBytes,
    string Sha256,
    string ContentType);

/// <summary>
///     Подготовленный к отдаче файл bootstrap-бэкапа.
/// </summary>
public sealed record PrepareBackupDownloadResult(
    FileDownloadDescriptor Download);

/// <summary>
///     Экспортированный мир, готовый к клиентскому скачиванию.
/// </summary>
public sealed record ExportWorldsResult(
    FileDownloadDescriptor Download,
    ServerBackupItem Export);

/// <summary>
///     Диагностический bundle, готовый к клиентскому скачиванию.
/// </summary>
public sealed record CreateDiagnosticBundleResult(
    FileDownloadDescriptor Download);
