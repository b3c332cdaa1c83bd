namespace Peldedex.Service.Backups;

/// <summary>Immutable object identity returned by S3 LIST/HEAD/GET/PUT metadata.</summary>
internal sealed record S3ObjectInfo(string Key, long Size, IReadOnlyDictionary<string, string> Metadata);
