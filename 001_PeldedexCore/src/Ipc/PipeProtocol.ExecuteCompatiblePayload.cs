/*
 * Bundles an inner operation and its optional raw JSON payload with the calling client's version,
 * contract revision and portable root path.
 */
namespace Peldedex.Core.Ipc;

public sealed record ExecuteCompatiblePayload(
    string ClientVersion,
    int ClientContractRevision,
    string ClientPortableRootPath,
    PipeOperation InnerOperation,
    System.Text.Json.JsonElement? InnerPayload = null);
