/*
 * Immutable set of boolean capability flags for a game adapter; every flag defaults to false, so
 * only the flags set to true are turned on.
 */
namespace Peldedex.Core.Packages;

public sealed record GameAdapterCapabilityDefinition
{
    public bool RequiresTransientPasswordOnStart { get; init; }
    public bool SupportsWorldImport { get; init; }
    public bool SupportsBackupRestore { get; init; }
    public bool SupportsConnectionTest { get; init; }
    public bool SupportsInviteCode { get; init; }
    public bool SupportsWindowsFirewall { get; init; }
    public bool SupportsExternalAccessTest { get; init; }
}
