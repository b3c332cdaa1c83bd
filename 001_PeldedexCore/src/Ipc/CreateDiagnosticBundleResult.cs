/*
 * Returns a diagnostic bundle as a single downloadable file descriptor.
 */
namespace Peldedex.Core.Ipc;

public sealed record CreateDiagnosticBundleResult(FileDownloadDescriptor Download);
