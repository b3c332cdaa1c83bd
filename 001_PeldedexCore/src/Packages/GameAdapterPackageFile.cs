/*
 * Immutable record describing one packaged file by path, media type, length and SHA-256 string,
 * each property storing into an explicit readonly field through an init accessor.
 */
namespace Peldedex.Core.Packages;

public sealed record GameAdapterPackageFile
{
    private readonly string path;

    private readonly string mediaType;

    private readonly long length;

    private readonly string sha256;

    public required string Path
    {
        get
        {
            return path;
        }
        init
        {
            path = value;
        }
    }
    public required string MediaType
    {
        get
        {
            return mediaType;
        }
        init
        {
            mediaType = value;
        }
    }
    /// <summary>
    /// Unlike the string properties this one is not required, so it stays 0 when an initializer
    /// omits it.
    /// </summary>
    public long Length
    {
        get
        {
            return length;
        }
        init
        {
            length = value;
        }
    }
    public required string Sha256
    {
        get
        {
            return sha256;
        }
        init
        {
            sha256 = value;
        }
    }
}
