using System.Text.Json;
using System.Text.Json.Serialization;
using Peldedex.Core.Paths;

namespace Peldedex.Service.Packages;

/// <summary>A compact file stamp: the length and last-write tick, nothing else.</summary>
internal readonly record struct SharedFileStamp(long Length,long WriteTicks)
{
    /// <summary>The stamp of an existing file.</summary>
    internal static SharedFileStamp Of(FileInfo file)=>new(file.Length,file.LastWriteTimeUtc.Ticks);
}

/// <summary>
/// What one shared-file server carries: which content it points at, which of
/// that content's files it copied rather than pointed at, and the files of its
/// own that it has written since first sharing. Never the content itself.
/// </summary>
internal sealed record SharedGameFilesRecord
{
    public int SchemaVersion{get;init;}=1;
    public Guid ProfileId{get;init;}
    public required string PackageId{get;init;}
    public required string BaseRelativePath{get;init;}
    public required string ServerRelativePath{get;init;}
    /// <summary>The server's structure, recreated before the files it deliberately lacks.</summary>
    public IReadOnlyList<string> Folders{get;init;}=[];
    /// <summary>Every file the server has, whichever source it came from, with its stamp when set aside.</summary>
    public IReadOnlyDictionary<string,SharedFileStamp> Files{get;init;}=new Dictionary<string,SharedFileStamp>(StringComparer.OrdinalIgnoreCase);
    /// <summary>The files the server copied rather than pointed at: its own, and everything while it has no content shared yet.</summary>
    public IReadOnlyList<string> CopiedOnce{get;init;}=[];
    public bool Complete{get;init;}
    public DateTimeOffset UpdatedAtUtc{get;init;}
}

/// <summary>A profile's sharing record, in a folder of its own under Data/State.</summary>
internal sealed class SharedGameFilesStore
{
    private static readonly JsonSerializerOptions Json=new(){WriteIndented=false};
    private readonly PeldedexPaths paths;

    internal const string DirectoryRelativePath="Data/State/SharedGameFiles";

    public SharedGameFilesStore(PeldedexPaths paths)=>this.paths=paths;

    /// <summary>
    /// There is one file per profile, named by its GUID in hyphenated "D" form.
    /// </summary>
    internal string PathFor(Guid profileId)=>paths.ResolveRootRelative($"{DirectoryRelativePath}/{profileId:D}.json");
    /// <summary>
    /// A profile counts as shared exactly when its record file exists.
    /// </summary>
    internal bool IsShared(Guid profileId)=>File.Exists(PathFor(profileId));

    internal SharedGameFilesRecord? Read(Guid profileId)
    {
        var path=PathFor(profileId);
        if(!File.Exists(path))return null;
        Firewall.FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory,path);
        var record=JsonSerializer.Deserialize<SharedGameFilesRecord>(File.ReadAllText(path),Json)
            ?? throw new InvalidDataException("A shared game files record is empty.");
        // Refuses an unknown schema and a record whose ProfileId differs from its file name, such
        // as a file copied under another server's name.
        if(record.SchemaVersion!=1||record.ProfileId!=profileId)
            throw new InvalidDataException("A shared game files record does not belong to its server.");
        // Deserialization does not keep the case-insensitive comparer, so it is rebuilt here. Keys
        // differing only in case make this throw.
        return record with{Files=new Dictionary<string,SharedFileStamp>(record.Files,StringComparer.OrdinalIgnoreCase)};
    }

    internal void Write(SharedGameFilesRecord record)
    {
        var path=PathFor(record.ProfileId);
        // The directory must exist before the reparse-point check and the temporary write.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        Firewall.FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory,path);
        // The temporary file sits beside the target so the move stays within one directory.
        var temporary=path+".tmp";
        File.WriteAllText(temporary,JsonSerializer.Serialize(record,Json));
        // Writing through the destination directly would leave a half-written
        // record behind a crash. The move publishes the complete file at once.
        File.Move(temporary,path,overwrite:true);
    }

    internal void Delete(Guid profileId)
    {
        var path=PathFor(profileId);
        // A missing record is not an error.
        if(File.Exists(path))File.Delete(path);
    }

    internal IReadOnlyList<Guid> List()
    {
        var directory=paths.ResolveRootRelative(DirectoryRelativePath);
        if(!Directory.Exists(directory))return [];
        // Files not named by a "D"-form GUID, and the empty GUID, are skipped rather than failing
        // the listing.
        return [.. Directory.EnumerateFiles(directory,"*.json")
            .Select(file=>Guid.TryParseExact(Path.GetFileNameWithoutExtension(file),"D",out var id)?id:Guid.Empty)
            .Where(id=>id!=Guid.Empty)];
    }
}
