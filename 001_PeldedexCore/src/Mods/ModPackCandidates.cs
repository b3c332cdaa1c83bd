namespace Peldedex.Core.Mods;

public sealed record ModPackModCandidate(
    string FileName, string Sha512, long Size, string DownloadUrl, string ArchivePath);

public sealed record ModPackConfigCandidate(
    int ConfigRootIndex, string RelativePath, string ArchivePath, string Sha512, long Size);
