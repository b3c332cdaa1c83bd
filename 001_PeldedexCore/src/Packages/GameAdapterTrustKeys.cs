namespace Peldedex.Core.Packages;

/// <summary>
/// The signing keys a trust root accepts: every key of a list trust, or its single key otherwise.
/// </summary>
public static class GameAdapterTrustKeys
{
    public static IReadOnlyList<string> SigningKeyIds(IGameAdapterCatalogV2Trust trust) =>
        trust is IGameAdapterCatalogV2TrustList list ? list.SigningKeyIds : [trust.SigningKeyId];

    public static IReadOnlyList<string> SigningKeyIds(IGameAdapterPackageV2Trust trust) =>
        trust is IGameAdapterPackageV2TrustList list ? list.SigningKeyIds : [trust.SigningKeyId];

    public static bool Accepts(IGameAdapterCatalogV2Trust trust, string? signingKeyId) =>
        signingKeyId is not null && SigningKeyIds(trust).Contains(signingKeyId, StringComparer.Ordinal);

    public static bool Accepts(IGameAdapterPackageV2Trust trust, string? signingKeyId) =>
        signingKeyId is not null && SigningKeyIds(trust).Contains(signingKeyId, StringComparer.Ordinal);
}
