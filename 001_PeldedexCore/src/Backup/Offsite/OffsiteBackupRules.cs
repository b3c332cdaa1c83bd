using System.Text.RegularExpressions;

namespace Peldedex.Core.Backup.Offsite;

/// <summary>
/// The shared rules of offsite retention: which copies are this game's, how
/// many to keep, and which names a server supplied may become. The same
/// checks run wherever a settings payload is accepted, so no side trusts a
/// value it did not check.
/// </summary>
public static partial class OffsiteBackupRules
{
    /// <summary>
    /// What a destination status says when the folder or bucket itself is
    /// gone. It is kept distinct from an account problem, because telling
    /// someone to check their account would send them to fix the wrong thing.
    /// </summary>
    public const string WaitingForFolderPrefix = "Waiting for the backup folder";

    /// <summary>
    /// How long a destination may go unreachable before that becomes a
    /// warning on the main server's page. Short on purpose: a drive swapped
    /// for maintenance or a share that is briefly away must not cry wolf, but
    /// a destination nobody has seen for a day is a copy nobody can restore.
    /// </summary>
    public static readonly TimeSpan FolderMissingAlertAfter = TimeSpan.FromDays(1);
    /// <summary>
    /// The smallest and largest retention a destination keeps, per server:
    /// both ends matter — keeping none is "off", and an unbounded number is a
    /// bill the customer never meant to pay.
    /// </summary>
    public const int MinimumRetention = 1;
    public const int MaximumRetention = 1000;

    /// <summary>
    /// A backup id's longest legal length. The same bound also limits the
    /// length of an S3 endpoint.
    /// </summary>
    public const int MaximumBackupIdLength = 200;

    /// <summary>
    /// The word a person types to confirm deleting copies from a destination.
    /// </summary>
    public const string DeleteCopiesConfirmation = "DELETE";

    /// <summary>True when the problem text says the backup folder is gone.</summary>
    public static bool IsWaitingForFolder(string? problem)
    {
        // A null problem is false, not an exception.
        return problem?.StartsWith(WaitingForFolderPrefix, StringComparison.Ordinal) == true;
    }

    public static int DefaultRetention => 10;

    /// <summary>The retention a destination keeps: the configured count, or the default when none is set.</summary>
    public static int Retention(int? configured) => configured ?? DefaultRetention;

    /// <summary>
    /// The package id a backup id was written under, or null when the name is
    /// not one of this game's copies.
    /// </summary>
    public static string? PackageIdFromBackupId(string backupId)
    {
        // Only a name that already passed the file-name check is taken apart, so a path never
        // reaches the marker search.
        if (!IsBackupId(backupId)) return null;
        // The lazy package group takes the shortest prefix after which a stamp and token still
        // fit, so "my-server-12345678T123456789Z-<32 hex>.zip" yields "my-server".
        var stamped = StampedBackupIdPattern().Match(backupId);
        // The name ends "<package>-<marker>-<token>.zip": cut at the last
        // marker found, require the remainder to be a real package id.
        foreach (var marker in new[] { "-manual-", "-prerestore-" }
            .OrderByDescending(m => backupId.LastIndexOf(m, StringComparison.Ordinal)))
        {
            var at = backupId.LastIndexOf(marker, StringComparison.Ordinal);
            // A marker at index 0 would leave an empty package, so it counts as absent. A prefix
            // that fails the package form falls through to the next marker and then to the stamped
            // form. A marker lying wholly inside a stamped name's package is part of that package.
            if (at <= 0 || (stamped.Success && at + marker.Length <= stamped.Groups["package"].Length)) continue;
            var package = backupId[..at];
            if (PackageIdPattern().IsMatch(package)) return package;
        }
        // The stamped pattern leaves the package length open, so it is checked again here to hold
        // it to 64 characters and the safe-name form.
        if (!stamped.Success || !PackageIdPattern().IsMatch(stamped.Groups["package"].Value)) return null;
        return stamped.Groups["package"].Value;
    }

    /// <summary>
    /// Accepts the schedule's compact stamp and the dashed UTC stamp with
    /// milliseconds, each followed by a 32-digit hex token.
    /// </summary>
    [GeneratedRegex(
        @"^(?<package>[a-z0-9][a-z0-9-]*?)-(?:[0-9]{8}T[0-9]{9}Z|[0-9]{4}-[0-9]{2}-[0-9]{2}_[0-9]{2}-[0-9]{2}-[0-9]{2}\.[0-9]{3}_UTC)-[0-9a-f]{32}\.zip$",
        RegexOptions.CultureInvariant)]
    private static partial Regex StampedBackupIdPattern();

    /// <summary>
    /// The safe-name form the server's package ids take: lowercase letters,
    /// digits and dashes. Matching that form is matching the server's own
    /// pattern, which is what makes this the game's copies and no other's.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex PackageIdPattern();

    /// <summary>
    /// A backup name a server may place somewhere or remove from there: one
    /// file name, the game's separator style, the archive format's suffix.
    /// A name that passes cannot be a path or a drive in any shape Windows
    /// reads as one, which is why this — not containment after resolution —
    /// is the whole traversal defence for this feature.
    /// </summary>
    public static bool IsBackupId(string? value)
    {
        // "Length > 4" demands something before ".zip". The suffix test ignores case, so "X.ZIP"
        // is accepted here.
        return value is { Length: > 4 and <= MaximumBackupIdLength }
            && value.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
            && BackupIdPattern().IsMatch(value);
    }

    /// <summary>
    /// Validates a settings payload at every boundary it crosses: retention
    /// against the schedule's own bounds, the B2 and S3 fields against their
    /// names' shapes, and the drive folder against the forms Windows reads as
    /// a path. Clearing and replacing one credential at once is refused
    /// rather than guessed at.
    /// </summary>
    public static void ValidateSettings(OffsiteBackupSettingsPayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ValidateRetention(payload.B2RetentionCount);
        ValidateRetention(payload.DriveRetentionCount);
        // A whitespace-only name is not empty and fails the name check, so it never reaches the
        // enabled check below.
        if (!string.IsNullOrEmpty(payload.B2BucketName) && !IsBucketName(payload.B2BucketName))
        {
            throw new InvalidDataException("A Backblaze B2 bucket name is 6-63 letters, digits and hyphens.");
        }
        if (payload.B2Enabled && string.IsNullOrWhiteSpace(payload.B2BucketName))
        {
            throw new InvalidDataException("Enter the Backblaze B2 bucket name before turning B2 copies on.");
        }
        if (!string.IsNullOrEmpty(payload.B2KeyId) && !KeyIdPattern().IsMatch(payload.B2KeyId))
        {
            throw new InvalidDataException("A Backblaze B2 key ID is 1-128 letters and digits.");
        }
        // The application key is long and symbol-bearing by design — only its
        // length and its whitespace are the server's business.
        if (!string.IsNullOrEmpty(payload.B2ApplicationKey)
            && (payload.B2ApplicationKey.Length > 256
                || payload.B2ApplicationKey.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))))
        {
            throw new InvalidDataException("A Backblaze B2 application key has no spaces and is at most 256 characters.");
        }
        // Both fields are either set or empty. Because this runs before the clear check, a key ID
        // present there always comes with its application key.
        if (string.IsNullOrEmpty(payload.B2KeyId) != string.IsNullOrEmpty(payload.B2ApplicationKey))
            throw new InvalidDataException("Enter both the Backblaze B2 key ID and the application key.");
        // Clearing with no new ID passes. It is only the mix of clearing and replacing that is
        // refused.
        if (payload.ClearB2Credentials && !string.IsNullOrEmpty(payload.B2KeyId))
            throw new InvalidDataException("Choose either new B2 credentials or clearing them, not both.");
        // Null or empty skips the shape check. Whitespace alone is not fully qualified and is
        // refused by it.
        if (!string.IsNullOrEmpty(payload.DriveFolder)) ValidateDriveFolderShape(payload.DriveFolder);
        if (payload.DriveEnabled && string.IsNullOrWhiteSpace(payload.DriveFolder))
        {
            throw new InvalidDataException("Choose the folder on the other drive before turning drive copies on.");
        }
        // A null S3 section is not checked at all.
        if (payload.S3 is { } s3) ValidateS3(s3);
    }

    /// <summary>
    /// No slash, backslash or colon can pass, and the first character can be neither a dot nor a
    /// dash.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]*$", RegexOptions.CultureInvariant)]
    private static partial Regex BackupIdPattern();

    /// <summary>
    /// Uppercase is allowed here, unlike the S3 pattern. The reserved "b2-" prefix is therefore
    /// tested without regard to case.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9-]{6,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex BucketPattern();

    [GeneratedRegex(@"^[A-Za-z0-9]{1,128}$", RegexOptions.CultureInvariant)]
    private static partial Regex KeyIdPattern();

    [GeneratedRegex(@"^[a-z0-9][a-z0-9-]{0,40}$", RegexOptions.CultureInvariant)]
    private static partial Regex S3RegionPattern();

    /// <summary>
    /// One first character, 1-61 middle characters and one last character give the 3-63 length in
    /// the message.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9.-]{1,61}[a-z0-9]$", RegexOptions.CultureInvariant)]
    private static partial Regex S3BucketPattern();

    public static bool IsBucketName(string value)
    {
        // Names starting "b2-" are reserved by Backblaze.
        return BucketPattern().IsMatch(value)
            && !value.StartsWith("b2-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Validates the S3 fields of a settings payload at every boundary they
    /// cross: retention against the schedule's own bounds, the endpoint
    /// against the ways an address reaches objects other than the customer's
    /// own bucket (a plain scheme, embedded credentials, a URL with a query),
    /// and the region and bucket against their names' shapes. Clearing and
    /// replacing one credential at once is refused rather than guessed at.
    /// </summary>
    public static void ValidateS3(OffsiteS3SettingsPayload s3)
    {
        ArgumentNullException.ThrowIfNull(s3);
        ValidateRetention(s3.RetentionCount);
        // The parsed address is dropped, since only the exception matters here.
        if (!string.IsNullOrEmpty(s3.Endpoint)) ParseS3Endpoint(s3.Endpoint);
        if (!string.IsNullOrEmpty(s3.Region) && !S3RegionPattern().IsMatch(s3.Region))
        {
            throw new InvalidDataException("An S3 region is letters, digits and hyphens, such as us-east-1 or auto.");
        }
        if (!string.IsNullOrEmpty(s3.BucketName) && !S3BucketPattern().IsMatch(s3.BucketName))
        {
            throw new InvalidDataException("An S3 bucket name is 3-63 lowercase letters, digits, dots and hyphens.");
        }
        // The shape checks above skip empty fields, so this is what makes all three required once
        // S3 copies are on.
        if (s3.Enabled
            && (string.IsNullOrWhiteSpace(s3.Endpoint)
                || string.IsNullOrWhiteSpace(s3.Region)
                || string.IsNullOrWhiteSpace(s3.BucketName)))
        {
            throw new InvalidDataException("Enter the S3 endpoint, region and bucket before turning S3 copies on.");
        }
        if (!string.IsNullOrEmpty(s3.AccessKeyId)
            && (s3.AccessKeyId.Length > 128 || !s3.AccessKeyId.All(char.IsAsciiLetterOrDigit)))
        {
            throw new InvalidDataException("An S3 access key ID is 1-128 letters and digits.");
        }
        // The secret key stays loose: each provider issues its own shape —
        // only its length and its whitespace are the server's business.
        if (!string.IsNullOrEmpty(s3.SecretAccessKey)
            && (s3.SecretAccessKey.Length > 256 || s3.SecretAccessKey.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))))
        {
            throw new InvalidDataException("An S3 secret access key has no spaces and is at most 256 characters.");
        }
        if (string.IsNullOrEmpty(s3.AccessKeyId) != string.IsNullOrEmpty(s3.SecretAccessKey))
            throw new InvalidDataException("Enter both the S3 access key ID and the secret access key.");
        if (s3.ClearCredentials && !string.IsNullOrEmpty(s3.AccessKeyId))
            throw new InvalidDataException("Choose either new S3 keys or clearing them, not both.");
    }

    /// <summary>
    /// Parses an S3 endpoint the way this product accepts one: the https
    /// address a storage provider gives for S3 requests — a host, optionally
    /// with an explicit scheme and path (MinIO under a base path). A missing
    /// scheme means https, because a scheme-less "s3.us-east-1.amazonaws.com"
    /// is what every provider page actually shows. Plain http, URL credentials
    /// and queries are refused: a key pair sent over http is the one mistake
    /// this product must not make for its customers.
    /// </summary>
    public static Uri ParseS3Endpoint(string endpoint)
    {
        var text = endpoint.Trim();
        if (!text.Contains("://", StringComparison.Ordinal)) text = Uri.UriSchemeHttps + Uri.SchemeDelimiter + text;
        // The length bound is measured on the untrimmed input, before https was added.
        if (endpoint.Length <= MaximumBackupIdLength
            && Uri.TryCreate(text, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && uri.UserInfo.Length == 0
            && uri.Query.Length == 0
            && uri.Fragment.Length == 0
            && uri.Host.Length > 0)
        {
            return uri;
        }
        throw new InvalidDataException(
            "The S3 endpoint must be the https address your storage provider gives for S3 requests, such as s3.us-east-1.amazonaws.com.");
    }

    /// <summary>
    /// A drive folder as the operating system would read it: a rooted local
    /// path on a local volume — where "other drive" means another disk — or a
    /// UNC share. Refused outright: longer than 240 characters, relative (it
    /// would land in the runner's working directory), control characters
    /// (they survive into support bundles and status text), ".", ".." and "?"
    /// segments (spelled relative or smuggled through "E:\x\..\y"), the
    /// device namespaces (\\?\ and \\.\), a drive-relative spelling, and
    /// forward slashes.
    /// </summary>
    public static void ValidateDriveFolderShape(string folder)
    {
        // The split runs over the raw text, so "\\?\E:\x" yields the segments "", "", "?" and
        // "\\.\E:" yields "", "", ".", which is how the device namespaces are refused here even
        // though Path.IsPathFullyQualified accepts them. Only a real share skips its two empty
        // leading segments.
        if (folder.Length > 240
            || folder.Any(char.IsControl)
            || !Path.IsPathFullyQualified(folder)
            || folder.Contains('/')
            || folder.Split('\\').Skip(IsNetworkShare(folder) ? 2 : 0).Any(segment => segment is "." or ".." or "?")
            // A path starting "\\" must name a whole share: server and share.
            || (folder.StartsWith(@"\\", StringComparison.Ordinal) && !IsNetworkShare(folder)))
        {
            throw new InvalidDataException(
                @"The backup folder must be a full path on another drive, such as E:\PeldedexBackups, or a network share, such as \\nas\PeldedexBackups.");
        }
    }

    /// <summary>
    /// True for a UNC share path with both its server and share name present.
    /// The device namespaces ("\\?\" and "\\.\") are not shares, and empty or
    /// dotted server and share names fail the name tests.
    /// </summary>
    public static bool IsNetworkShare(string folder)
    {
        if (!folder.StartsWith(@"\\", StringComparison.Ordinal)
            || folder.StartsWith(@"\\?\", StringComparison.Ordinal)
            || folder.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            return false;
        }
        // "\\nas\PeldedexBackups" gives ["nas", "PeldedexBackups"]. A colon in the server part
        // would read as a drive.
        var parts = folder[2..].Split('\\');
        return parts.Length >= 2
            && parts[0].Length > 0 && parts[1].Length > 0
            && !parts[0].Contains(':') && parts[0] is not ("." or "..")
            && parts[1] is not ("." or "..");
    }

    private static void ValidateRetention(int? value)
    {
        // A null count matches neither bound and passes, meaning "not set"; Retention then turns
        // null into the default of 10.
        if (value is < MinimumRetention or > MaximumRetention)
            throw new InvalidDataException($"Offsite retention keeps {MinimumRetention}-{MaximumRetention} copies per server.");
    }
}
