/*
 * Immutable records that describe client save discovery: a package's client transfer declaration,
 * the current user's standard folders, a resolved save folder and a world found in it with its
 * files, total size, last write time and an optional problem text.
 */
namespace Peldedex.Core.SaveTransfer;

public sealed record ClientTransferDeclaration(string PackageId, string DisplayName, Peldedex.Core.Packages.GameAdapterClientTransferDefinition Definition)
{
    /// <summary>
    /// Each property reads through to the wrapped definition, so the declaration never holds its
    /// own copy of these settings.
    /// </summary>
    public long? ClientSteamAppId => this.Definition.ClientSteamAppId;
    public IReadOnlyList<string> ClientProcessNames => this.Definition.ClientProcessNames;
    public IReadOnlyList<Peldedex.Core.Packages.GameAdapterClientSaveLocation> Locations => this.Definition.Locations;
    public Peldedex.Core.Packages.GameAdapterClientWorldDefinition World => this.Definition.World;
}

public sealed record ClientUserFolders(string UserProfile, string LocalAppData, string RoamingAppData, string Documents)
{
    public static ClientUserFolders Current() => new(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
    /// <summary>
    /// Trailing separators are trimmed first because GetDirectoryName of a path ending in a
    /// separator returns that same folder; for example "C:\Users\a\AppData\Local\" gives parent
    /// "C:\Users\a\AppData" and then "C:\Users\a\AppData\LocalLow". With no parent, UserProfile is
    /// used as the base.
    /// </summary>
    public string LocalLow => Path.Combine(Path.GetDirectoryName(this.LocalAppData.TrimEnd('\\', '/')) ?? this.UserProfile, "LocalLow");
}

public sealed record ResolvedSaveFolder(string Path, Peldedex.Core.Packages.GameAdapterClientSaveLocation Location, int LocationIndex, string? PlayerFolder, ulong? SteamId64, string? AnyFolder);

public sealed record ClientWorld(string Name, ResolvedSaveFolder Folder, IReadOnlyList<SaveTransferSource> Files, long TotalBytes, DateTimeOffset LastWriteUtc, string? Problem);
