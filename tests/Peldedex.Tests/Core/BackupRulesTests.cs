/*
 * Checks two OffsiteBackupRules helpers by their results alone: which backup ids yield a package
 * id, and which S3 endpoint strings parse into a usable URI.
 */
using Peldedex.Core.Backup.Offsite;

namespace Peldedex.Tests.Core;

public sealed class BackupRulesTests
{
    /// <summary>
    /// Each row pairs a backup id with the package id expected from it. The name is expected to be
    /// cut before a "-manual-" suffix or before a timestamp-and-hex suffix. Row three shows that
    /// only the trailing "-manual-" counts, so "my-manual-server" survives whole. A
    /// parent-directory prefix or an extension other than .zip must give null.
    /// </summary>
    [Theory]
    [InlineData("core-keeper-manual-20250101.zip", "core-keeper")]
    [InlineData("my-server-20250101T123456789Z-0123456789abcdef0123456789abcdef.zip", "my-server")]
    [InlineData("my-manual-server-manual-20250101T123456789Z-0123456789abcdef0123456789abcdef.zip", "my-manual-server")]
    [InlineData("my-manual-server-20250101T123456789Z-0123456789abcdef0123456789abcdef.zip", "my-manual-server")]
    [InlineData("..\\core-keeper-manual-x.zip", null)]
    [InlineData("core-keeper-manual-x.txt", null)]
    public void ABackupIdNamesItsGameOnlyWhenItIsOneSafeFileName(string backupId, string? packageId)
    {
        Assert.Equal(packageId, OffsiteBackupRules.PackageIdFromBackupId(backupId));
    }

    [Fact]
    public void S3EndpointsMustBePlainHttps()
    {
        // A bare host is expected to gain the https scheme and a trailing slash. Plain http and a
        // URI with a user-info part must both throw InvalidDataException.
        Assert.Equal("https://s3.example.test/", OffsiteBackupRules.ParseS3Endpoint("s3.example.test").ToString());
        Assert.Throws<InvalidDataException>(() => OffsiteBackupRules.ParseS3Endpoint("http://s3.example.test"));
        Assert.Throws<InvalidDataException>(() => OffsiteBackupRules.ParseS3Endpoint("https://user@s3.example.test"));
    }
}
