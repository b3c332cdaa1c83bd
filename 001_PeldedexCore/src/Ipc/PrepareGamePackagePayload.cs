namespace Peldedex.Core.Ipc;

/// <summary>
/// Names the catalogue game package whose files the Service should prepare ahead of adding a server.
/// </summary>
public sealed record PrepareGamePackagePayload(string PackageId);
