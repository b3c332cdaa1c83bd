namespace Peldedex.Core.Packages;

/// <summary>
/// A server folder built from an HTTPS ZIP download: the download lands in its own folder beside
/// the server's (<c>&lt;install&gt;.download</c>, or <c>&lt;install&gt;.serverN.download</c> for a
/// further server), and the server folder is built from it.
/// </summary>
public static class GameAdapterBuiltServerFolder
{
    const string Suffix = ".download";

    public static bool IsBuilt(GameAdapterPackageV2Manifest? manifest) =>
        manifest?.Distribution?.SharedFiles?.BuiltFromDownload == true;

    public static string DownloadDirectoryFor(string serverRelativePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverRelativePath);
        return serverRelativePath + Suffix;
    }
}
