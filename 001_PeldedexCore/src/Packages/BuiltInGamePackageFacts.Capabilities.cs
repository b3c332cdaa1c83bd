namespace Peldedex.Core.Packages;

/// <summary>
/// The fixed capabilities of each built-in package, as its description in the Service's
/// built-in registry states them; an unknown package has none.
/// </summary>
public static partial class BuiltInGamePackageFacts
{
    public static GamePackageCapabilities GetCapabilities(string packageId) => packageId switch
    {
        // Direct-connect UDP, safe world import, world backup/restore.
        "core-keeper" => new GamePackageCapabilities
        {
            SupportsWorldImport = true, SupportsBackupRestore = true, SupportsConnectionTest = true,
            SupportsWindowsFirewall = true, SupportsExternalAccessTest = true
        },
        // Invite code / NAT traversal: no fixed local firewall port.
        "windrose" => new GamePackageCapabilities { SupportsWorldImport = true, SupportsBackupRestore = true, SupportsInviteCode = true },
        // Steam backend on UDP 2456-2457; Crossplay relays.
        "valheim" => new GamePackageCapabilities
        {
            SupportsWorldImport = true, SupportsBackupRestore = true, SupportsConnectionTest = true,
            SupportsWindowsFirewall = true, SupportsExternalAccessTest = true
        },
        // Direct UDP game port and Steam query port.
        "icarus" => new GamePackageCapabilities
        {
            SupportsWorldImport = true, SupportsBackupRestore = true, SupportsConnectionTest = true,
            SupportsWindowsFirewall = true, SupportsExternalAccessTest = true
        },
        _ => new GamePackageCapabilities()
    };
}
