/*
 * Holds the update feed's schema versions and addresses, a three-way availability result, and
 * manifest trust contracts whose list form verifies against a named publisher key.
 */
using System.Security.Cryptography;

namespace Peldedex.Core.Updates;

public static class PeldedexUpdateFeed
{
    public const int ManifestSchemaVersion = 1;
    public const int ApplyRequestSchemaVersion = 3;
    public const string BaseUri = "https://updates.example/app/updates/";
    public const string ManifestUri = "https://updates.example/app/updates/manifest-v1.json";
}

public enum PeldedexUpdateAvailability
{
    Unavailable,
    Current,
    Available
}

public interface IPeldedexUpdateManifestTrust
{
    string PublisherKeyId { get; }
    bool Verify(ReadOnlySpan<byte> content, ReadOnlySpan<byte> signature);
}

/// <summary>
/// The single-key Verify is inherited, so an implementing class must supply both overloads along
/// with both key id properties.
/// </summary>
public interface IPeldedexUpdateManifestTrustList : IPeldedexUpdateManifestTrust
{
    IReadOnlyList<string> PublisherKeyIds { get; }
    bool Verify(
        string publisherKeyId,
        ReadOnlySpan<byte> content,
        ReadOnlySpan<byte> signature);
}
