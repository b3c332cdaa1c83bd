namespace Peldedex.Core.Backup;

/// <summary>
/// The StarRupture world a server starts with: its session folder and the slot file name, which
/// keeps its .sav extension.
/// </summary>
public sealed record StarRuptureSaveSelection(string SessionName, string SaveGameName);
