using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;

using Peldedex.Core.Configuration;
using Peldedex.Core.Runtime;

namespace Peldedex.Core.Ipc;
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

