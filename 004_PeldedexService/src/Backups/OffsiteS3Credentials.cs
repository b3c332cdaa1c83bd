using System.Text;

namespace Peldedex.Service.Backups;

/// <summary>Static S3 credentials, DPAPI protected at rest and never serialized by snapshots.</summary>
internal sealed record OffsiteS3Credentials(string AccessKeyId, string SecretAccessKey)
{
    /// <summary>
    /// Replaces the record's generated member printing so ToString masks the secret while showing
    /// AccessKeyId.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("AccessKeyId = ");
        builder.Append(AccessKeyId);
        builder.Append(", SecretAccessKey = ***");
        return true;
    }
}
