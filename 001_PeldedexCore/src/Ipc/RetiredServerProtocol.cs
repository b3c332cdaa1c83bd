using System.Diagnostics.CodeAnalysis;

namespace Peldedex.Core.Ipc;

/// <summary>Structured payload for a source-compatible server editor.</summary>
public sealed record RetiredServerSetting(
    string Id,
    string Label,
    string Value,
    bool IsSecret,
    bool IsSet);

/// <summary>Archive metadata emitted before the first destructive save write.</summary>
public sealed record BlockedServerBackupResult(
    string ArchivePath,
    int SaveFileCount,
    int SettingsFileCount,
    [property: SuppressMessage(
        "Design",
        "CA1720:Identifier contains type name",
        Justification = "Protocol contract names the byte count explicitly.")]
    long ByteCount);
