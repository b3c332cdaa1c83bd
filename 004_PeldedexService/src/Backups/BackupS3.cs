using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Peldedex.Service.Backups;

/// <summary>One Backblaze-supplied file version with exact B2 metadata and custom info.</summary>
internal sealed record B2FileVersion(string FileId,string FileName,long ContentLength,string ContentSha1,IReadOnlyDictionary<string,string> FileInfo);

/// <summary>Non-secret Backblaze diagnostics without request headers, credentials or response text.</summary>
internal sealed class BackblazeB2Exception:IOException
{
    public BackblazeB2Exception(HttpStatusCode status,string? code):base($"Backblaze B2 answered {(int)status}{(code is null?"":" ("+code+")")}.")
    {
        Status=status;
        Code=code;
    }

    public HttpStatusCode Status{get;}
    public string? Code{get;}
    /// <summary>
    /// Both 401 and 403 count as authorization failures, and any other status does not.
    /// </summary>
    public bool IsAuthorization=>Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
}
