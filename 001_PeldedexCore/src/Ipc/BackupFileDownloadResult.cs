/*
 * Describes a downloadable file and wraps it in backup-download and world-export results.
 */
using Peldedex.Core.Configuration;

namespace Peldedex.Core.Ipc;

public sealed record FileDownloadDescriptor(
    string FileName,
    string PortableRelativePath,
    long SizeBytes,
    string Sha256,
    string ContentType);

public sealed record PrepareBackupDownloadResult(FileDownloadDescriptor Download);

/// <summary>
/// Export also returns a backup item beside the file descriptor.
/// </summary>
public sealed record ExportWorldsResult(FileDownloadDescriptor Download, ServerBackupItem Export);
