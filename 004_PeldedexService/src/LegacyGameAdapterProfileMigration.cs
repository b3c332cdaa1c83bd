/*
 * Converts a schema-version-1 server profile for one of four supported games into a profile
 * materialized from a signed adapter package, and keeps a verified byte copy of the original
 * profile file. Materialize checks the legacy profile against the package and rebuilds the game
 * settings from per-game validated readers. It then requires the package's save root, install and
 * launch paths to match the legacy ones, materializes the new profile, and confirms that the ports
 * and settings survived. PreserveOriginalAsync re-reads the stored profile, confirms it still
 * matches the in-memory one, and writes a content-named copy that it reads back and compares.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Serialization;
using Peldedex.Service.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
namespace Peldedex.Service;
internal static class LegacyGameAdapterProfileMigration
{
    /// <summary>
    /// Any failed precondition throws before any work is done. The settings are copied with an
    /// ordinal comparer, so the per-game overrides below leave existing.GameSettings untouched.
    /// </summary>
    internal static ServerProfile Materialize(ServerProfile existing, CompiledGameAdapterPackageV2 package)
    { if (existing.SchemaVersion != 1 || existing.AdapterPackageV2 is not null || !package.IsExactReplay || package.Manifest.PackageId != existing.Package.PackageId || package.Manifest.PublisherId != "peldedex-official" || !Version.TryParse(package.Manifest.PackageVersion,out _) || !Version.TryParse(existing.Package.PackageVersion,out _)) throw new InvalidDataException("The legacy profile requires the verified current official adapter of the same game."); TrustedServerProfile.Validate(existing); var settings=new Dictionary<string,string>(existing.GameSettings,StringComparer.Ordinal); string save; GameAdapterSaveProviderKind provider;
        // Core Keeper always gets the fixed server name "Core Keeper". Max players is formatted
        // with the invariant culture, so 8 becomes "8" under any locale. Windrose keeps its
        // settings unchanged.
        switch(existing.Package.PackageId){case "core-keeper":{var k=TrustedCoreKeeperProfile.ValidateAndRead(existing);settings["server-name"]="Core Keeper";settings["world-name"]=k.WorldName;settings["max-players"]=k.MaxPlayers.ToString(System.Globalization.CultureInfo.InvariantCulture);save=$"Data/Servers/{existing.Id:D}/GameData";provider=GameAdapterSaveProviderKind.CoreKeeperCompressedWorld;break;}case "windrose":TrustedWindRoseProfile.Validate(existing);save="Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/Saved";provider=GameAdapterSaveProviderKind.WindRoseRocksDb;break;
        // Crossplay is written as lowercase "true" or "false". The game-port entry is dropped from
        // the settings, and ports are passed separately from Network.Ports.
        case "valheim":{var v=TrustedValheimProfile.ValidateAndRead(existing);settings["server-name"]=v.ServerName;settings["world-name"]=v.WorldName;settings["password"]=v.Password;settings["crossplay"]=v.Crossplay?"true":"false";settings.Remove("game-port");save=$"Data/Servers/{existing.Id:D}/Valheim/worlds_local";provider=GameAdapterSaveProviderKind.ValheimWorldSet;break;}
        // Any package id without a case here throws, so unlisted games are never converted.
        case "icarus":{var i=TrustedIcarusProfile.ValidateAndRead(existing);settings["server-name"]=i.ServerName;settings.Remove("game-port");settings.Remove("query-port");save="Runtime/SteamCMD/steamapps/common/Icarus Dedicated Server/Icarus/Saved/PlayerData/DedicatedServer/Prospects";provider=GameAdapterSaveProviderKind.IcarusProspects;break;}default:throw new InvalidDataException("This legacy game's profile has no reviewed signed-adapter conversion.");}
        // The {profile-id} placeholder is filled with the GUID in D format, so a root like
        // "Data/Servers/{profile-id}/GameData" can equal the Core Keeper save path. Any mismatch
        // aborts before a profile is built.
        var saveRoots=package.Manifest.SaveData.Roots; if(saveRoots.Count!=1||saveRoots[0].Provider!=provider||!SamePath(saveRoots[0].RelativePath.Replace("{profile-id}",existing.Id.ToString("D"),StringComparison.Ordinal),save)||package.Manifest.Distribution.SteamAppId!=existing.Package.Distribution.SteamAppId||!SamePath(package.Manifest.Distribution.InstallDirectoryRelativePath,existing.Package.Distribution.InstallDirectoryRelativePath)||!SamePath(package.Manifest.Launch.ExecutableRelativePath,existing.Launch.ExecutableRelativePath)||!SamePath(package.Manifest.Launch.WorkingDirectoryRelativePath,existing.Launch.WorkingDirectoryRelativePath))throw new InvalidDataException("The signed adapter changes this legacy server's installation or save locations. No profile changes were applied.");
        // Firewall management stays on if either legacy flag was set, so a profile that allowed
        // the public firewall profile keeps it managed.
        var updated=GameAdapterProfileV2Materializer.Materialize(package,new GameAdapterProfileSetupV2{ProfileId=existing.Id,Settings=settings,Ports=existing.Network.Ports,ManageWindowsFirewall=existing.ManageWindowsFirewall||existing.AllowPublicFirewallProfile,AllowPublicFirewallProfile=existing.AllowPublicFirewallProfile});
        // Ports are compared after ordinal sorting by key, so order does not matter, but keys,
        // values and counts must match. Each prepared setting must reappear with an equal value. A
        // missing key yields null and fails, while extra settings in the new profile are allowed.
        if(!existing.Network.Ports.OrderBy(pair=>pair.Key,StringComparer.Ordinal).SequenceEqual(updated.Network.Ports.OrderBy(pair=>pair.Key,StringComparer.Ordinal))||settings.Any(pair=>updated.GameSettings.GetValueOrDefault(pair.Key)!=pair.Value))throw new InvalidDataException("The signed adapter cannot preserve all legacy settings and ports.");return updated;
    }
    /// <summary>
    /// The read is capped at 256 KiB, and a null result throws. Comparing JSON trees ignores
    /// formatting differences but aborts on any change in content.
    /// </summary>
    internal static async Task PreserveOriginalAsync(PeldedexPaths paths,ServerProfile existing,CancellationToken token)
    { var read=await DiagnosticPinnedTextFile.ReadAsync(paths.RootDirectory,paths.GetProfilePath(existing.Id),256*1024,false,token).ConfigureAwait(false)??throw new InvalidDataException("The original profile is unavailable; conversion was not applied."); try{var currentEquivalent=JsonSerializer.Deserialize<ServerProfile>(read.Bytes,PeldedexJson.Options);if(!JsonElement.DeepEquals(JsonSerializer.SerializeToElement(currentEquivalent,PeldedexJson.Options),JsonSerializer.SerializeToElement(existing,PeldedexJson.Options)))throw new InvalidDataException("The original profile changed; conversion was not applied.");
        // The file is named from the SHA-256 hex of the bytes, so identical content maps to the
        // same file and a repeat run skips the write. CreateNew throws if the file appears between
        // the check and the open.
        var directory=paths.ResolveRootRelative($"Data/Servers/{existing.Id:D}/ProfileMigrations");DiagnosticPinnedTextFile.EnsurePlainPath(paths.RootDirectory,directory);Directory.CreateDirectory(directory);var destination=Path.Combine(directory,"schema-v1-"+Convert.ToHexStringLower(SHA256.HashData(read.Bytes))+".json");if(!File.Exists(destination)){await using(var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.Asynchronous|FileOptions.WriteThrough)){await output.WriteAsync(read.Bytes,token).ConfigureAwait(false);
        // Flush(true) pushes the data to disk before the read-back. FixedTimeEquals returns false
        // on a length mismatch, and both buffers are zeroed in the finally blocks.
        await output.FlushAsync(token).ConfigureAwait(false);output.Flush(true);}}var check=await DiagnosticPinnedTextFile.ReadAsync(paths.RootDirectory,destination,256*1024,false,token).ConfigureAwait(false)??throw new InvalidDataException("Original-profile recovery copy is unavailable; conversion was not applied."); try{if(!CryptographicOperations.FixedTimeEquals(read.Bytes,check.Bytes))throw new InvalidDataException("Original-profile recovery copy did not verify; conversion was not applied.");}finally{CryptographicOperations.ZeroMemory(check.Bytes);}}finally{CryptographicOperations.ZeroMemory(read.Bytes);}
    }
    /// <summary>
    /// Separators are normalized and case is ignored, so "Foo\Bar" equals "foo/bar".
    /// </summary>
    private static bool SamePath(string left,string right) => string.Equals(left.Replace('\\','/'),right.Replace('\\','/'),StringComparison.OrdinalIgnoreCase);
}
