/*
 * Wraps one screenshot capture's Guid so it can travel as an IPC payload.
 */
namespace Peldedex.Core.Ipc;

public sealed record ManagedPortsScreenshotImagePayload(Guid CaptureId);
