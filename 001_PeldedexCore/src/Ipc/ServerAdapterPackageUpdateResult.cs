namespace Peldedex.Core.Ipc;

/// <summary>
/// Reports the final public version selected for one game-server package.
/// </summary>
/// <param name="PreviousVersion">Version selected before the operation.</param>
/// <param name="CurrentVersion">Newest version compatible with the adapter's public release.</param>
/// <param name="Message">Backend-owned explanation that can be displayed in the Web interface.</param>
public sealed record ServerAdapterPackageUpdateResult(string PreviousVersion,
    string CurrentVersion,
    string Message);
