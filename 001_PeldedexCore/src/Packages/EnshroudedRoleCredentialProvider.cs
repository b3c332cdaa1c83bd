namespace Peldedex.Core.Packages;

/// <summary>
/// Rules of the official Enshrouded existing-role credentials: only packages signed by an official
/// key may declare them, and a role setting's value names its user group.
/// </summary>
public static class EnshroudedRoleCredentialProvider
{
    /// <summary>
    /// The official package signing keys, in the order of the Service's official trust list.
    /// </summary>
    public static IReadOnlyList<string> OfficialSigningKeyIds { get; } =
    [
        "3c39b112c20e44ed80bee98c07dde1906b17763f4359c1843449517895758adc",
        "be140146c723c884b65db0115554e079d8e56933046b37903fad08d3526a3e51",
    ];

    public static bool IsOfficialSigningKeyId(string? signingKeyId) =>
        signingKeyId is not null && OfficialSigningKeyIds.Contains(signingKeyId, StringComparer.Ordinal);

    /// <summary>
    /// The user-group name a role setting value selects, without surrounding whitespace.
    /// </summary>
    public static string RoleIdentity(string? roleSettingValue) => roleSettingValue?.Trim() ?? string.Empty;
}
