/*
 * Turns a schema-v2 game adapter's signed firewall manifest and its resolved server profile into a
 * list of concrete inbound rules. Both public entry points first call ValidateResolvedProjection,
 * which requires the profile's package identity to match the compiled package exactly, requires
 * the compiled firewall map to mirror the signed manifest, and rebuilds the profile from the
 * package to compare it with the stored one. GetActiveRules then walks the manifest rules in
 * order. It checks each active rule's direction, protocol, probe, network profiles, executable
 * location and port offsets, and emits a PlannedRule. Any violation throws InvalidDataException or
 * FileNotFoundException, so no partial plan is returned. Accepted ranges are kept so that each
 * later rule is checked for overlap against the earlier ones.
 */
using System.IO;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Service.GameAdapters;

namespace Peldedex.Service.Firewall;

internal static class GameAdapterV2FirewallRulePlanner
{
    /// <summary>
    /// Holds an accepted rule's absolute port range plus the fields the overlap check compares; it
    /// is used only inside GetActiveRules and never returned.
    /// </summary>
    private sealed record ResolvedRange(NetworkProtocol Protocol,int StartPort,int EndPort,string ExecutableRelativePath,FirewallNetworkProfileMask NetworkProfiles);

    /// <summary>
    /// Passes no attribute reader, so EnsureRegularExecutable uses the FirewallCommand
    /// reparse-point overload without one.
    /// </summary>
    internal static IReadOnlyList<TrustedFirewallRulePlanner.PlannedRule> GetActiveRules(ResolvedGameAdapterRuntimeProfile resolved,PeldedexPaths paths)=>
        GetActiveRules(resolved,paths,null);

    /// <summary>
    /// Returns the ids of every manifest rule, including rules whose condition is currently unmet,
    /// after the same projection validation; the ordinal set keeps ids that differ only in case
    /// distinct.
    /// </summary>
    internal static IReadOnlySet<string> GetOwnedRuleIds(
        ResolvedGameAdapterRuntimeProfile resolved)=>
        ValidateResolvedProjection(resolved).package.Manifest.Firewall
            .Select(rule=>rule.Id)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// When attributeReader is non-null it is handed to the reparse-point traversal check; the
    /// later FileInfo checks still read the real filesystem.
    /// </summary>
    internal static IReadOnlyList<TrustedFirewallRulePlanner.PlannedRule> GetActiveRules(
        ResolvedGameAdapterRuntimeProfile resolved,
        PeldedexPaths paths,
        Func<string,FileAttributes?>? attributeReader)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var (profile,package)=ValidateResolvedProjection(resolved);
        // The allowlist is the union of managed and auxiliary executable paths, compared
        // ordinally, so a firewall rule's path must match one of them character for character.
        var signedExecutables=package.Manifest.Process.ManagedExecutableRelativePaths
            .Concat(package.Manifest.Process.AuxiliaryExecutableRelativePaths)
            .ToHashSet(StringComparer.Ordinal);
        // The executable is supplied by the signed adapter, but its filesystem
        // identity is provided only by the trusted portable layout.
        var installRoot=Path.GetFullPath(paths.ResolveRootRelative(
            package.Manifest.Distribution.InstallDirectoryRelativePath));
        var resolvedRanges=new List<ResolvedRange>();
        // The manifest rule count is only a capacity hint, because rules whose condition is unmet
        // add nothing.
        var planned=new List<TrustedFirewallRulePlanner.PlannedRule>(package.Manifest.Firewall.Count);
        foreach(var rule in package.Manifest.Firewall)
        {
            // A rule whose condition does not match is skipped before any check below, so its
            // direction, ports and executable are not examined on this path.
            if(!ConditionMatches(rule.When,profile.GameSettings))continue;
            if(rule.Direction!=GameAdapterFirewallDirection.Inbound)
                throw new InvalidDataException(
                    "Schema-v2 adapters may request only inbound firewall rules.");
            var protocol=ResolveProtocol(rule.Protocol);
            ValidateExternalProbe(rule.ExternalProbe,protocol);
            // Gives only the signed Domain/Private mask; for example, signed [Private] with
            // AllowPublicFirewallProfile set gives requestedProfiles Private|Public, while the
            // plan's SignedNetworkProfiles keeps Private alone.
            var signedProfiles=ResolveNetworkProfiles(rule.NetworkProfiles);
            // Public can only be supplied by host_consent and is never an
            // executable property of the adapter package.
            var requestedProfiles=signedProfiles|
                (profile.AllowPublicFirewallProfile
                    ?FirewallNetworkProfileMask.Public
                    :0);
            // Membership is tested on the relative path text; the path is only resolved against
            // the filesystem afterwards.
            if(!signedExecutables.Contains(rule.ExecutableRelativePath))
                throw new InvalidDataException(
                    "A signed firewall executable is outside the signed process allowlists.");
            // The path is resolved from the portable root but must still lie inside the adapter's
            // install directory.
            EnsureRegularExecutable(
                Path.GetFullPath(paths.ResolveRootRelative(rule.ExecutableRelativePath)),
                installRoot,
                paths.RootDirectory,
                attributeReader);
            // The activated package's signed and compiled profile-setting rule
            // is authoritative. A presence check cannot prove current activation.
            if(!package.PortsById.TryGetValue(rule.PortId,out var port)||
                !ConditionMatches(port.When,profile.GameSettings)||
                !profile.Network.Ports.TryGetValue(rule.PortId,out var basePort))
                throw new InvalidDataException(
                    "An active signed firewall rule references an inactive profile port.");
            // Computed in long so the sums cannot wrap before the range check; for example,
            // basePort 27015 with RequiredSpan 3 gives lastPortInSpan 27017, and offsets 1..2 give
            // start 27016 and end 27017.
            long lastPortInSpan=(long)basePort+port.RequiredSpan-1,start=(long)basePort+rule.StartOffset;
            long end=(long)basePort+rule.EndOffset;
            // The base port must lie within the port's declared minimum and maximum, and the
            // offsets must satisfy 0 <= StartOffset <= EndOffset < RequiredSpan; with span 3, an
            // EndOffset of 3 throws even if the port number itself would be valid.
            if(basePort<port.MinimumPort||basePort>port.MaximumPort||
                port.RequiredSpan<1||lastPortInSpan<1||lastPortInSpan>65535||
                rule.StartOffset<0||rule.EndOffset<rule.StartOffset||
                rule.EndOffset>=port.RequiredSpan||start<1||start>65535||
                end<1||end>65535)
                throw new InvalidDataException(
                    "A signed firewall rule resolves outside its exact allocated port span.");
            // The int casts keep their values because start and end were just bounded to 1..65535.
            var range=new ResolvedRange(protocol,(int)start,(int)end,
                rule.ExecutableRelativePath,requestedProfiles);
            // Cross-rule overlaps can never safely compose into the legacy
            // service's single broad process rule.
            if(resolvedRanges.Any(existing=>existing.Protocol==range.Protocol&&
                string.Equals(existing.ExecutableRelativePath,range.ExecutableRelativePath,
                    StringComparison.OrdinalIgnoreCase)&&
                    (existing.NetworkProfiles&range.NetworkProfiles)!=0&&
                    existing.StartPort<=range.EndPort&&range.StartPort<=existing.EndPort))
                throw new InvalidDataException(
                    "Signed firewall rules overlap on the same network protocol.");
            resolvedRanges.Add(range);
            // The plan stores the signed profile mask and the host consent flag separately instead
            // of the combined requestedProfiles.
            planned.Add(new(rule.Id,rule.Id,rule.DisplayName,
                protocol,range.StartPort,range.EndPort,rule.ExecutableRelativePath)
            {
                SignedNetworkProfiles=signedProfiles,
                ExternalProbe=rule.ExternalProbe,
                HostPublicProfileConsent=profile.AllowPublicFirewallProfile
            });
        }
        // Planned rules keep the manifest order of the active rules.
        return planned;
    }

    /// <summary>
    /// Returns the profile and package only after every identity and projection check has passed.
    /// </summary>
    private static (ServerProfile profile,CompiledGameAdapterPackageV2 package)
        ValidateResolvedProjection(
            ResolvedGameAdapterRuntimeProfile resolved)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        var profile=resolved.Profile??throw new InvalidDataException(
            "The resolved game adapter profile is absent.");
        var package=resolved.CompiledPackageV2??throw new InvalidDataException(
            "A declarative firewall plan requires a signed schema-v2 adapter.");
        // Only schema version 2 profiles supply an identity; any other version leaves it null and
        // fails the check below.
        var identity=profile.SchemaVersion==2?profile.AdapterPackageV2:null;
        // Every identity field is compared ordinally, and the package must be an exact replay, so
        // any difference in case, version, sequence or hash rejects the pair.
        if(identity is null||profile.Id==Guid.Empty||!package.IsExactReplay||
            !string.Equals(profile.Package.PackageId,package.Manifest.PackageId,
                StringComparison.Ordinal)||
            !string.Equals(profile.Package.PackageVersion,package.Manifest.PackageVersion,
                StringComparison.Ordinal)||
            !string.Equals(identity.PublisherId,package.Manifest.PublisherId,
                StringComparison.Ordinal)||
            !string.Equals(identity.SigningKeyId,package.SigningKeyId,
                StringComparison.Ordinal)||identity.Sequence!=package.Manifest.Sequence||
            !string.Equals(identity.UnsignedEnvelopeSha256,package.UnsignedEnvelopeSha256,
                StringComparison.Ordinal)||
            !string.Equals(identity.ArchiveSha256,package.ArchiveSha256,
                StringComparison.Ordinal))
            throw new InvalidDataException(
                "The resolved profile and signed firewall plan identities do not match exactly.");
        // The compiled firewall map is checked before it is used to materialize the canonical
        // profile.
        EnsureCompiledFirewallProjection(package);
        // This is a second canonical representation of the signed profile setup,
        // not a substitute for the setup-bound v2 installation record checked
        // by the runtime resolver.
        var setup=new GameAdapterProfileSetupV2
        {
            AcceptValuesSavedBeforeCurrentRules=true,ProfileId=profile.Id,
            ServerName=GameAdapterProfileSetupV2.ServerNameOf(profile),
            RouterNameBasis=profile.RouterNameBasis,Settings=profile.GameSettings,
            Ports=profile.Network.Ports,ManageWindowsFirewall=profile.ManageWindowsFirewall,
            AllowPublicFirewallProfile=profile.AllowPublicFirewallProfile
        };
        // Rebuilds the profile from the package and a setup carrying the stored profile's values;
        // the stored profile and the rebuilt one are then passed to TrustedProfileEquality.Ensure.
        var canonical=GameAdapterProfileV2Materializer.Materialize(package,setup);
        TrustedProfileEquality.Ensure(profile,canonical,"signed schema-v2 firewall");
        return (profile,package);
    }

    private static void EnsureCompiledFirewallProjection(
        CompiledGameAdapterPackageV2 package)
    {
        // The count comparison catches extra compiled entries, which the per-id lookups below
        // would not reach.
        if(package.Manifest.Firewall.Count!=package.FirewallById.Count)
            throw new InvalidDataException(
                "The compiled firewall plan does not match the signed manifest.");
        foreach(var signed in package.Manifest.Firewall)
        {
            if(!package.FirewallById.TryGetValue(signed.Id,out var compiled)||
                !CompiledRuleMatchesSigned(compiled,signed))
                throw new InvalidDataException(
                    "The compiled firewall plan does not match the signed manifest.");
        }
    }

    /// <summary>
    /// Every field must be equal, and network profiles are compared as ordered sequences, so
    /// [Domain, Private] and [Private, Domain] count as different.
    /// </summary>
    private static bool CompiledRuleMatchesSigned(
        CompiledGameAdapterFirewallV2 compiled,GameAdapterFirewallDefinition signed)
    {
        var requirement=compiled.Requirement;
        return string.Equals(requirement.Id,signed.Id,StringComparison.Ordinal)&&
            string.Equals(requirement.DisplayName,signed.DisplayName,StringComparison.Ordinal)&&
            requirement.Protocol==ResolveProtocol(signed.Protocol)&&
            requirement.Direction==FirewallDirection.Inbound&&
            signed.Direction==GameAdapterFirewallDirection.Inbound&&
            string.Equals(requirement.PortName,signed.PortId,StringComparison.Ordinal)&&
            requirement.StartOffset==signed.StartOffset&&requirement.EndOffset==signed.EndOffset&&
            string.Equals(requirement.ExecutableRelativePath,
                signed.ExecutableRelativePath,StringComparison.Ordinal)&&
            requirement.NetworkProfiles.SequenceEqual(
                signed.NetworkProfiles.Select(ResolveNetworkProfile))&&
            compiled.ExternalProbe==signed.ExternalProbe&&
            ConditionsEqual(compiled.When,signed.When);
    }

    /// <summary>
    /// A null condition always matches; a missing setting never matches, and values are compared
    /// case-sensitively.
    /// </summary>
    private static bool ConditionMatches(GameAdapterCondition? condition,
        IReadOnlyDictionary<string,string> settings)=>
        condition is null||
            (settings.TryGetValue(condition.SettingId,out var value)&&
                string.Equals(value,condition.EqualsValue,StringComparison.Ordinal));
    /// <summary>
    /// Two null conditions are equal; a null and a non-null condition never are.
    /// </summary>
    private static bool ConditionsEqual(
        GameAdapterCondition? left,GameAdapterCondition? right)=>
        left is null&&right is null||(left is not null&&right is not null&&
            string.Equals(left.SettingId,right.SettingId,StringComparison.Ordinal)&&
            string.Equals(left.EqualsValue,right.EqualsValue,StringComparison.Ordinal));

    /// <summary>
    /// Any value other than Udp or Tcp throws, including values outside the enum.
    /// </summary>
    private static NetworkProtocol ResolveProtocol(
        GameAdapterNetworkProtocol protocol)=>protocol switch
    {
        GameAdapterNetworkProtocol.Udp=>NetworkProtocol.Udp,
        GameAdapterNetworkProtocol.Tcp=>NetworkProtocol.Tcp,
        _=>throw new InvalidDataException(
            "A signed firewall rule requested an unsupported network protocol.")
    };

    /// <summary>
    /// Accepts one or two distinct entries; [Domain, Private] yields Domain|Private, while
    /// [Private, Private] fails the distinct check and an empty list fails the count check.
    /// </summary>
    private static FirewallNetworkProfileMask ResolveNetworkProfiles(
        IReadOnlyList<GameAdapterFirewallProfile> profiles)
    {
        // Public is not representable here, so an otherwise valid package can
        // never enable Public by omission or by selecting a second profile.
        if(profiles is null or {Count:<1 or >2}||
            profiles.Distinct().Count()!=profiles.Count)
            throw new InvalidDataException(
                "A signed firewall rule has an invalid Windows network-profile selection.");
        var result=FirewallNetworkProfileMask.None;
        foreach(var profile in profiles)result|=profile switch
        {
            GameAdapterFirewallProfile.Domain=>FirewallNetworkProfileMask.Domain,
            GameAdapterFirewallProfile.Private=>FirewallNetworkProfileMask.Private,
            _=>throw new InvalidDataException(
                "A package cannot add Public or another Windows firewall profile.")
        };
        return result;
    }
    /// <summary>
    /// This is the per-entry counterpart of ResolveNetworkProfiles, used when comparing compiled
    /// rules with signed ones.
    /// </summary>
    private static FirewallNetworkProfile ResolveNetworkProfile(
        GameAdapterFirewallProfile profile)=>profile switch
        {
            GameAdapterFirewallProfile.Domain=>FirewallNetworkProfile.Domain,
            GameAdapterFirewallProfile.Private=>FirewallNetworkProfile.Private,
            _=>throw new InvalidDataException(
                "A package cannot add Public or another Windows firewall profile.")
        };

    /// <summary>
    /// Probe kinds outside the listed values fall to false and throw.
    /// </summary>
    private static void ValidateExternalProbe(
        GameAdapterExternalProbeKind probe,NetworkProtocol protocol)
    {
        // UDP rules may use no probe, a datagram or a Steam A2S query. TCP rules must use TcpConnect.
        var valid=probe switch
        {
            GameAdapterExternalProbeKind.None=>protocol==NetworkProtocol.Udp,
            GameAdapterExternalProbeKind.SteamA2s or GameAdapterExternalProbeKind.UdpDatagram=>
                protocol==NetworkProtocol.Udp,
            GameAdapterExternalProbeKind.TcpConnect=>protocol==NetworkProtocol.Tcp,
            _=>false
        };
        if(!valid)throw new InvalidDataException(
            "A signed firewall rule has an unsupported external-probe mapping.");
    }

    /// <summary>
    /// Containment is checked first, then reparse points along the path from the portable root, and
    /// finally that the target exists, is neither a directory nor a reparse point, and has a ".exe"
    /// extension in any letter case.
    /// </summary>
    private static void EnsureRegularExecutable(string executable,string installRoot,
        string portableRoot,Func<string,FileAttributes?>? attributeReader)
    {
        EnsureWithin(installRoot,executable);
        if(attributeReader is null)
            FirewallCommand.EnsureNoReparsePointTraversal(portableRoot,executable);
        else FirewallCommand.EnsureNoReparsePointTraversal(
            portableRoot,executable,attributeReader);
        var file=new FileInfo(executable);
        if(!file.Exists||(file.Attributes&
            (FileAttributes.Directory|FileAttributes.ReparsePoint))!=0||
            !string.Equals(file.Extension,".exe",StringComparison.OrdinalIgnoreCase))
            throw new FileNotFoundException(
                "The signed firewall executable is absent or is not a regular Windows executable.",
                executable);
    }
    /// <summary>
    /// Relies on PathSafety.IsWithin for the containment test and turns a false result into
    /// InvalidDataException.
    /// </summary>
    private static void EnsureWithin(string root,string candidate)
    {
        if(!Peldedex.Core.IO.PathSafety.IsWithin(root,candidate))
            throw new InvalidDataException(
                "The signed firewall executable escaped its portable installation root.");
    }
}
