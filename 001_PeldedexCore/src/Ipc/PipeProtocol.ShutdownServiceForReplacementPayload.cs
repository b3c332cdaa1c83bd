/*
 * Identifies the requesting desktop and the exact service instance, version, root path and
 * contract revision it expects to shut down.
 */
namespace Peldedex.Core.Ipc;

public sealed record ShutdownServiceForReplacementPayload(
    string RequestingDesktopVersion,
    string RequestingPortableRootPath,
    string ExpectedServiceVersion,
    string ExpectedServicePortableRootPath,
    int ExpectedServiceContractRevision,
    Guid ExpectedServiceInstanceId);
