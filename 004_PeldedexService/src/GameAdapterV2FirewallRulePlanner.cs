/*
 * Turns a schema-v2 adapter's signed firewall declarations into a list of planned inbound rules
 * for the firewall service. Each entry point first runs ValidateResolvedProjection. That step
 * checks that the resolved profile's identity fields exactly match the signed package and that the
 * compiled firewall table mirrors the raw manifest list. It also re-materializes the profile from
 * its stored setup and compares the result with the profile. GetActiveRules then walks the
 * manifest rules in order and skips any rule whose condition the game settings do not meet. For
 * each remaining rule it checks protocol, network profiles, executable placement, the absolute
 * port span and overlap with earlier ranges, throwing on the first failure instead of returning a
 * partial plan.
 */
namespace Peldedex.Service;

/// <summary>
/// Adapts schema-v2 network declarations into the firewall service's trusted
/// rule plan.  The service derives every boolean from the resolved safe profile
/// settings and the host's existing allocation.
/// </summary>
internal static class GameAdapterV2FirewallRulePlanner {
    /// <summary>
    /// Passing a null attribute reader makes EnsureRegularExecutable call the FirewallCommand
    /// overload that takes no reader.
    /// </summary>
    internal static IReadOnlyList<TrustedFirewallRulePlanner.PlannedRule> GetActiveRules(
        ResolvedGameAdapterRuntimeProfile resolved,
        Peldedex.Core.Paths.PeldedexPaths paths)
        => GetActiveRules(resolved, paths, null);

    /// <summary>
    /// Returns the ids of every manifest rule, including rules whose conditions are currently
    /// false, after the same identity and projection validation. Ids are compared ordinally, so ids
    /// that differ only in case count as distinct.
    /// </summary>
    internal static IReadOnlySet<string> GetOwnedRuleIds(ResolvedGameAdapterRuntimeProfile resolved)
        => ValidateResolvedProjection(resolved).CompiledPackageV2.Manifest.Firewall
            .Select(rule => rule.Id)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The optional attributeReader is forwarded only to the reparse-point traversal check, so
    /// callers can supply their own attribute lookup for that walk.
    /// </summary>
    internal static IReadOnlyList<TrustedFirewallRulePlanner.PlannedRule> GetActiveRules(
        ResolvedGameAdapterRuntimeProfile resolved,
        Peldedex.Core.Paths.PeldedexPaths paths,
        Func<string, FileAttributes?>? attributeReader) {
        ArgumentNullException.ThrowIfNull(paths);
        var (profile, adapter) = ValidateResolvedProjection(resolved);
        // Managed and auxiliary executables form one allowlist. Membership uses ordinal
        // comparison, so a rule path must match its allowlist entry case-exactly, while the later
        // overlap check ignores case.
        var managedExecutables = adapter.Manifest.Process.ManagedExecutableRelativePaths
            .Concat(adapter.Manifest.Process.AuxiliaryExecutableRelativePaths)
            .ToHashSet(StringComparer.Ordinal);
        // The executable's full path must lie strictly beneath this resolved install directory.
        var distributionRoot = Path.GetFullPath(
            paths.ResolveRootRelative(adapter.Manifest.Distribution.InstallDirectoryRelativePath));
        var resolvedRanges = new List<ResolvedRange>();
        var rules = new List<TrustedFirewallRulePlanner.PlannedRule>(adapter.Manifest.Firewall.Count);
        foreach (var rule in adapter.Manifest.Firewall) {
            // A skipped rule gets none of the direction, port, executable or overlap checks below.
            // It still went through the projection comparison in ValidateResolvedProjection.
            if (!ConditionMatches(rule.When, profile.GameSettings)) {
                continue;
            }

            if (rule.Direction is not Peldedex.Core.Packages.GameAdapterFirewallDirection.Inbound) {
                throw new InvalidDataException("Schema-v2 adapters may request only inbound firewall rules.");
            }

            var protocol = ResolveProtocol(rule.Protocol);
            ValidateExternalProbe(rule.ExternalProbe, protocol);
            var networkProfiles = ResolveNetworkProfiles(rule.NetworkProfiles);
            // The Public bit comes only from host consent and never from the package. For example,
            // a signed [Private] with consent becomes Private|Public. This effective mask is used
            // only for overlap detection.
            var effectiveNetworkProfiles = networkProfiles |
                (profile.AllowPublicFirewallProfile ? FirewallNetworkProfileMask.Public : 0);
            if (!managedExecutables.Contains(rule.ExecutableRelativePath)) {
                throw new InvalidDataException(
                    "A signed firewall executable is outside the signed process allowlists.");
            }

            EnsureRegularExecutable(
                Path.GetFullPath(paths.ResolveRootRelative(rule.ExecutableRelativePath)),
                distributionRoot, paths.RootDirectory, attributeReader);
            // The referenced port must exist in the adapter, its own condition must hold for the
            // current settings, and the profile must hold a selected value for it.
            if (!adapter.PortsById.TryGetValue(rule.PortId, out var port) ||
                !ConditionMatches(port.When, profile.GameSettings) ||
                !profile.Network.Ports.TryGetValue(rule.PortId, out var selectedPort)) {
                throw new InvalidDataException(
                    "An active signed firewall rule references an inactive profile port.");
            }

            // These allocations and offsets come only from the safe materializer.  The
            // last comparison proves that the range did not overflow or leave the exact
            // minimum-maximum-width allocation granted by service policy.
            long highestPort = (long)selectedPort + port.RequiredSpan - 1L;
            // The values are widened to long so that additions cannot wrap. Example: selectedPort
            // 27015, RequiredSpan 3 and offsets 1..2 give highestPort 27017, start 27016 and end
            // 27017. An EndOffset of 3 would fail the EndOffset >= RequiredSpan test.
            var start = (long)selectedPort + rule.StartOffset;
            var end = (long)selectedPort + rule.EndOffset;
            // The selected port must lie inside the adapter's declared minimum-maximum window, the
            // whole span must fit in 1..65535, and the offsets must be ordered and inside the
            // span.
            if (selectedPort < port.MinimumPort || selectedPort > port.MaximumPort ||
                port.RequiredSpan < 1 || highestPort < 1L || highestPort > 65_535L ||
                rule.StartOffset < 0 || rule.EndOffset < rule.StartOffset ||
                rule.EndOffset >= port.RequiredSpan || start < 1L || start > 65_535L ||
                end < 1L || end > 65_535L) {
                throw new InvalidDataException(
                    "A signed firewall rule resolves outside its exact allocated port span.");
            }

            var range = new ResolvedRange(protocol, (int)start, (int)end, rule.ExecutableRelativePath, effectiveNetworkProfiles);
            // Two ranges conflict when they share a protocol and an executable path (ignoring
            // case), share any profile bit, and intersect inclusively. For example, 27015-27017
            // and 27017-27020 collide at 27017.
            if (resolvedRanges.Any(existing => existing.Protocol == range.Protocol &&
                string.Equals(existing.ExecutableRelativePath, range.ExecutableRelativePath,
                    StringComparison.OrdinalIgnoreCase) &&
                (existing.NetworkProfiles & range.NetworkProfiles) != 0 &&
                existing.StartPort <= range.EndPort && range.StartPort <= existing.EndPort)) {
                throw new InvalidDataException(
                    "Signed firewall rules overlap on the same network protocol.");
            }

            resolvedRanges.Add(range);
            // SignedNetworkProfiles carries the package's mask without the consent-added Public
            // bit. Host consent is passed as a separate flag.
            rules.Add(new TrustedFirewallRulePlanner.PlannedRule(
                rule.Id, rule.Id, rule.DisplayName, protocol, range.StartPort, range.EndPort,
                rule.ExecutableRelativePath) {
                SignedNetworkProfiles = networkProfiles,
                ExternalProbe = rule.ExternalProbe,
                HostPublicProfileConsent = profile.AllowPublicFirewallProfile,
            });
        }

        // Rules come back in manifest order, and only the rules that passed every check are
        // included.
        return rules;
    }

    private static (Peldedex.Core.Configuration.ServerProfile Profile,
        Peldedex.Core.Packages.CompiledGameAdapterPackageV2 CompiledPackageV2)
        ValidateResolvedProjection(ResolvedGameAdapterRuntimeProfile resolved) {
        // A null argument throws ArgumentNullException, while a missing profile or a missing v2
        // package throws InvalidDataException.
        ArgumentNullException.ThrowIfNull(resolved);
        var profile = resolved.Profile ?? throw new InvalidDataException("The resolved game adapter profile is absent.");
        var package = resolved.CompiledPackageV2 ??
            throw new InvalidDataException("A declarative firewall plan requires a signed schema-v2 adapter.");
        var identity = profile.AdapterPackageV2;
        // Built-in profiles, non-v2 schemas, an empty profile id and packages that are not exact
        // replays are rejected. Every package and signing identity field must then match
        // ordinally.
        if (resolved.IsBuiltIn || profile.SchemaVersion != 2 ||
            identity is null || profile.Id == Guid.Empty || !package.IsExactReplay ||
            !string.Equals(profile.Package.PackageId, package.Manifest.PackageId, StringComparison.Ordinal) ||
            !string.Equals(profile.Package.PackageVersion, package.Manifest.PackageVersion, StringComparison.Ordinal) ||
            !string.Equals(identity.PublisherId, package.Manifest.PublisherId, StringComparison.Ordinal) ||
            !string.Equals(identity.SigningKeyId, package.SigningKeyId, StringComparison.Ordinal) ||
            identity.Sequence != package.Manifest.Sequence ||
            !string.Equals(identity.UnsignedEnvelopeSha256, package.UnsignedEnvelopeSha256, StringComparison.Ordinal) ||
            !string.Equals(identity.ArchiveSha256, package.ArchiveSha256, StringComparison.Ordinal)) {
            throw new InvalidDataException("The resolved profile and signed firewall plan identities do not match exactly.");
        }

        // The compiled-versus-signed check runs before materialization, so any mismatch fails
        // ahead of any materializer work.
        EnsureCompiledFirewallProjection(package);
        // Re-materialize from the stored setup and signed recipe.  Equality proves the
        // profile and every executable-bound boolean/range agree before any service I/O.
        var materialized = Peldedex.Core.Packages.GameAdapterProfileV2Materializer.Materialize(
            package,
            new Peldedex.Core.Packages.GameAdapterProfileSetupV2 {
                ProfileId = profile.Id,
                Settings = profile.GameSettings,
                Ports = profile.Network.Ports,
                ManageWindowsFirewall = profile.ManageWindowsFirewall,
                AllowPublicFirewallProfile = profile.AllowPublicFirewallProfile,
            });
        TrustedProfileEquality.Ensure(profile, materialized, "signed schema-v2 firewall");
        return (profile, package);
    }

    /// <summary>
    /// The ordinary v2 materializer is the network authority.  Requiring its
    /// byte-for-byte firewall projection before that pass guarantees a resealed
    /// manifest cannot populate only the raw manifest list and still be accepted.
    /// </summary>
    private static void EnsureCompiledFirewallProjection(
        Peldedex.Core.Packages.CompiledGameAdapterPackageV2 package) {
        // The dictionary is keyed by id, so equal counts plus a successful lookup for every
        // manifest rule mean a one-to-one match. A manifest with a duplicate id leaves the
        // dictionary smaller and fails here.
        if (package.Manifest.Firewall.Count != package.FirewallById.Count) {
            throw new InvalidDataException("The compiled firewall plan does not match the signed manifest.");
        }

        foreach (var rule in package.Manifest.Firewall) {
            if (!package.FirewallById.TryGetValue(rule.Id, out var compiled) ||
                !CompiledRuleMatchesSigned(compiled, rule)) {
                throw new InvalidDataException("The compiled firewall plan does not match the signed manifest.");
            }
        }
    }

    /// <summary>
    /// Compares every signed field with its compiled counterpart. Network profiles are compared as
    /// an ordered sequence, so the same set in a different order does not match. ResolveProtocol
    /// and ResolveNetworkProfile throw on unsupported values, so this comparison also rejects bad
    /// protocols and Public entries, even for rules that are inactive.
    /// </summary>
    private static bool CompiledRuleMatchesSigned(
        Peldedex.Core.Packages.CompiledGameAdapterFirewallV2 compiled,
        Peldedex.Core.Packages.GameAdapterFirewallDefinition signed) {
        var requirement = compiled.Requirement;
        return string.Equals(requirement.Id, signed.Id, StringComparison.Ordinal) &&
            string.Equals(requirement.DisplayName, signed.DisplayName, StringComparison.Ordinal) &&
            requirement.Protocol == ResolveProtocol(signed.Protocol) &&
            requirement.Direction == Peldedex.Core.Configuration.FirewallDirection.Inbound &&
            signed.Direction == Peldedex.Core.Packages.GameAdapterFirewallDirection.Inbound &&
            string.Equals(requirement.PortName, signed.PortId, StringComparison.Ordinal) &&
            requirement.StartOffset == signed.StartOffset &&
            requirement.EndOffset == signed.EndOffset &&
            string.Equals(requirement.ExecutableRelativePath, signed.ExecutableRelativePath, StringComparison.Ordinal) &&
            requirement.NetworkProfiles.SequenceEqual(
                signed.NetworkProfiles.Select(ResolveNetworkProfile)) &&
            compiled.ExternalProbe == signed.ExternalProbe &&
            ConditionsEqual(compiled.When, signed.When);
    }

    /// <summary>
    /// A null condition always matches. A setting absent from the dictionary does not match, and a
    /// present value must equal the expected value exactly.
    /// </summary>
    private static bool ConditionMatches(
        Peldedex.Core.Packages.GameAdapterCondition? condition,
        IReadOnlyDictionary<string, string> settings)
        => condition is null || settings.TryGetValue(condition.SettingId, out var value) &&
            string.Equals(value, condition.EqualsValue, StringComparison.Ordinal);

    /// <summary>
    /// Two null conditions are equal. A null paired with a non-null condition is not equal, and two
    /// non-null conditions must agree ordinally on both fields.
    /// </summary>
    private static bool ConditionsEqual(
        Peldedex.Core.Packages.GameAdapterCondition? left,
        Peldedex.Core.Packages.GameAdapterCondition? right)
        => left is null && right is null ||
            left is not null && right is not null &&
                string.Equals(left.SettingId, right.SettingId, StringComparison.Ordinal) &&
                string.Equals(left.EqualsValue, right.EqualsValue, StringComparison.Ordinal);

    /// <summary>
    /// Only Tcp and Udp map across. Every other value throws instead of falling back to a default
    /// protocol.
    /// </summary>
    private static Peldedex.Core.Configuration.NetworkProtocol ResolveProtocol(
        Peldedex.Core.Packages.GameAdapterNetworkProtocol protocol)
        => protocol switch {
            Peldedex.Core.Packages.GameAdapterNetworkProtocol.Tcp => Peldedex.Core.Configuration.NetworkProtocol.Tcp,
            Peldedex.Core.Packages.GameAdapterNetworkProtocol.Udp => Peldedex.Core.Configuration.NetworkProtocol.Udp,
            _ => throw new InvalidDataException("A signed firewall rule requested an unsupported network protocol."),
        };

    private static FirewallNetworkProfileMask ResolveNetworkProfiles(
        IReadOnlyList<Peldedex.Core.Packages.GameAdapterFirewallProfile>? profiles) {
        // Schema validation rejects profile defaults and packages that request a
        // second exposure class.  An empty or duplicated list is still invalid here,
        // so restart cannot infer a broad Windows rule from an absent allowlist.
        if (profiles is null || profiles.Count is < 1 or > 2 || profiles.Distinct().Count() != profiles.Count) {
            throw new InvalidDataException("A signed firewall rule has an invalid Windows network-profile selection.");
        }

        // The mask is built by OR. For example, [Domain, Private] yields Domain|Private, while
        // [Private, Private] was already rejected by the Distinct count above.
        var mask = FirewallNetworkProfileMask.None;
        foreach (var profile in profiles) {
            mask |= profile switch {
                Peldedex.Core.Packages.GameAdapterFirewallProfile.Domain => FirewallNetworkProfileMask.Domain,
                Peldedex.Core.Packages.GameAdapterFirewallProfile.Private => FirewallNetworkProfileMask.Private,
                _ => throw new InvalidDataException("A package cannot add Public or another Windows firewall profile."),
            };
        }

        return mask;
    }

    /// <summary>
    /// This is the per-item form used when comparing against the compiled requirement list, and it
    /// applies the same rejection of Public and any other value.
    /// </summary>
    private static Peldedex.Core.Configuration.FirewallNetworkProfile ResolveNetworkProfile(
        Peldedex.Core.Packages.GameAdapterFirewallProfile profile)
        => profile switch {
            Peldedex.Core.Packages.GameAdapterFirewallProfile.Domain => Peldedex.Core.Configuration.FirewallNetworkProfile.Domain,
            Peldedex.Core.Packages.GameAdapterFirewallProfile.Private => Peldedex.Core.Configuration.FirewallNetworkProfile.Private,
            _ => throw new InvalidDataException("A package cannot add Public or another Windows firewall profile."),
        };

    private static void ValidateExternalProbe(
        Peldedex.Core.Packages.GameAdapterExternalProbeKind probe,
        Peldedex.Core.Configuration.NetworkProtocol protocol) {
        // A Tcp probe requires the Tcp protocol, Udp and UdpQuery probes require Udp, and any
        // other probe kind is invalid.
        var valid = probe switch {
            Peldedex.Core.Packages.GameAdapterExternalProbeKind.Tcp => protocol is Peldedex.Core.Configuration.NetworkProtocol.Tcp,
            Peldedex.Core.Packages.GameAdapterExternalProbeKind.Udp or
                Peldedex.Core.Packages.GameAdapterExternalProbeKind.UdpQuery => protocol is Peldedex.Core.Configuration.NetworkProtocol.Udp,
            _ => false,
        };
        if (!valid) {
            throw new InvalidDataException("A signed firewall rule has an unsupported external-probe mapping.");
        }
    }

    /// <summary>
    /// The path-string containment check runs first, then the reparse-point walk from the portable
    /// root, and finally the target itself is inspected on disk.
    /// </summary>
    private static void EnsureRegularExecutable(
        string executable,
        string installRoot,
        string portableRoot,
        Func<string, FileAttributes?>? attributeReader) {
        EnsureAtOrWithin(installRoot, executable);
        if (attributeReader is null) {
            FirewallCommand.EnsureNoReparsePointTraversal(portableRoot, executable);
        } else {
            FirewallCommand.EnsureNoReparsePointTraversal(portableRoot, executable, attributeReader);
        }

        var info = new FileInfo(executable);
        // The target must exist, must not be a directory or a reparse point, and must carry a .exe
        // extension matched case-insensitively.
        if (!info.Exists || info.Attributes.HasFlag(FileAttributes.Directory) ||
            info.Attributes.HasFlag(FileAttributes.ReparsePoint) ||
            !string.Equals(info.Extension, ".exe", StringComparison.OrdinalIgnoreCase)) {
            throw new FileNotFoundException(
                "The signed firewall executable is absent or is not a regular Windows executable.", executable);
        }
    }

    private static void EnsureAtOrWithin(string root, string candidate) {
        // Trimming the trailing separator and then appending exactly one separator stops a sibling
        // such as "Game2" from matching the root "Game". A candidate equal to the root itself also
        // fails.
        var normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var normalizedCandidate = Path.GetFullPath(candidate);
        if (!normalizedCandidate.StartsWith(
            normalizedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException(
                "The signed firewall executable escaped its portable installation root.");
        }
    }

    /// <summary>
    /// This record is used only for overlap detection between active rules, and its NetworkProfiles
    /// holds the effective mask, including any consent-added Public bit.
    /// </summary>
    private sealed record ResolvedRange(
        Peldedex.Core.Configuration.NetworkProtocol Protocol,
        int StartPort,
        int EndPort,
        string ExecutableRelativePath,
        FirewallNetworkProfileMask NetworkProfiles);
}
