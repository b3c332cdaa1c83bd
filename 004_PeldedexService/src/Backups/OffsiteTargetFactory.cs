using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Paths;

namespace Peldedex.Service.Backups;

/// <summary>
/// Builds the target a profile's settings name from the credentials it has. A target without
/// credentials is reported as missing rather than failed, so the profile keeps its recorded state
/// until someone adds them.
/// </summary>
internal sealed class OffsiteTargetFactory : IOffsiteTargetFactory
{
    // One handler for the whole process rather than one per upload, so connections are reused.
    // A backup part can run for minutes, hence the timeout: the default would fail a large part
    // upload that is making progress.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(60) };

    private readonly PeldedexPaths paths;
    private readonly OffsiteBackupSecretStore secrets;

    public OffsiteTargetFactory(PeldedexPaths paths, OffsiteBackupSecretStore secrets)
    {
        this.paths = paths;
        this.secrets = secrets;
    }

    /// <summary>
    /// Each kind checks its stored credentials before its settings, so a profile missing both is
    /// told about the key first. Every missing piece throws OffsiteNotConfiguredException, so it
    /// reads as missing rather than failed.
    /// </summary>
    public async Task<IOffsiteTarget> CreateAsync(OffsiteTargetKind kind, OffsiteBackupConfiguration configuration, CancellationToken cancellationToken)
    {
        switch (kind)
        {
            case OffsiteTargetKind.BackblazeB2:
            {
                // A null from the secret store is the missing-credentials case, not an error.
                OffsiteB2Credentials credentials = await secrets.GetB2CredentialsAsync(cancellationToken).ConfigureAwait(false)
                    ?? throw new OffsiteNotConfiguredException("Enter the Backblaze B2 key ID and application key first.");

                if (string.IsNullOrWhiteSpace(configuration.B2BucketName))
                {
                    throw new OffsiteNotConfiguredException("Enter the Backblaze B2 bucket name first.");
                }

                // Every client shares the one static Http, so the 60-minute timeout applies to
                // each of its requests.
                return new BackblazeB2OffsiteTarget(new BackblazeB2Client(Http, credentials, configuration.B2BucketName));
            }
            case OffsiteTargetKind.LocalDrive:
            {
                if (string.IsNullOrWhiteSpace(configuration.DriveFolder))
                {
                    throw new OffsiteNotConfiguredException("Choose the backup folder first.");
                }

                return new LocalDriveOffsiteTarget(configuration.DriveFolder, paths.RootDirectory);
            }
            case OffsiteTargetKind.S3:
            {
                OffsiteS3Credentials credentials = await secrets.GetS3CredentialsAsync(cancellationToken).ConfigureAwait(false)
                    ?? throw new OffsiteNotConfiguredException("Enter the S3 access key ID and secret access key first.");

                if (configuration?.S3Endpoint is not { Length: > 0 } endpoint
                    || configuration.S3Region is not { Length: > 0 } region
                    || configuration.S3BucketName is not { Length: > 0 } bucket)
                {
                    throw new OffsiteNotConfiguredException("Enter the S3 endpoint, region and bucket first.");
                }

                return new S3OffsiteTarget(new S3CompatibleClient(Http, credentials, endpoint, region, bucket));
            }
            default:
                // An unknown kind is not missing setup. It throws a different exception, so it is
                // never reported as unconfigured.
                throw new ArgumentOutOfRangeException(nameof(kind));
        }
    }
}

/// <summary>
/// A profile's stored settings name credentials that are not on this machine. Thrown rather than
/// left to surface as whatever the sign-in happened to fail with, because that failure would say
/// something like "no file" when the real answer is "put the key in again".
/// </summary>
internal sealed class OffsiteNotConfiguredException : InvalidOperationException
{
    /// <summary>
    /// This derives from InvalidOperationException. A handler that needs to tell the two apart must
    /// come before any catch of InvalidOperationException.
    /// </summary>
    public OffsiteNotConfiguredException(string message)
        : base(message)
    {
    }
}
