namespace Peldedex.Core.Packages;

/// <summary>
/// The fixed existing-role credential binding of the official Enshrouded adapter: two role
/// settings and the two password settings written into those roles.
/// </summary>
public sealed record GameAdapterRoleCredentialsDefinition
{
    public GameAdapterRoleCredentialProviderKind Provider { get; init; }
    public required string AdminRoleSettingId { get; init; }
    public required string JoinRoleSettingId { get; init; }
    public required string AdminCredentialSettingId { get; init; }
    public required string JoinCredentialSettingId { get; init; }
}
