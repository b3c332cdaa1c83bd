using System.Net;

namespace Peldedex.Service.Backups;

/// <summary>A bounded S3 service error; secret bodies and signed URLs never leave the class.</summary>
internal sealed class S3Exception(string message, HttpStatusCode status, string? code) : IOException(message)
{
    /// <summary>
    /// Derives from IOException, so handlers for I/O failures also catch S3 errors.
    /// </summary>
    public HttpStatusCode Status { get; } = status;

    public string? Code { get; } = code;
}
