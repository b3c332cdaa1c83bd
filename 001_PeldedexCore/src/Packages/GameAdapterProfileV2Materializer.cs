/*
 * Turns a checked V2 manifest plus one setup into resolved settings, then uses those settings to
 * decide which ports, firewall rules and launch arguments are active. ResolveSettings runs first
 * in every path, layering setup values over manifest defaults. IsActive then gates each port, rule
 * and argument by an exact setting match. CheckAuthoringSetup only reports what would be active,
 * while Materialize builds the full ServerProfile. RequireCurrentSettingRules and
 * FindRefusedSettings hold the per-setting and cross-setting rules both paths share.
 */
using Peldedex.Core.Configuration;

namespace Peldedex.Core.Packages;

/// <summary>
/// Turns a verified V2 manifest and one setup into the values a profile runs with: settings
/// resolved from the manifest's defaults and the setup, then the ports, firewall rules and launch
/// arguments whose conditions those settings switch on.
/// </summary>
public static class GameAdapterProfileV2Materializer
{
    /// <summary>
    /// The authoring check of <c>setup-v2</c>: refuses unknown or invalid settings and ports and
    /// reports only which ports, firewall rules and how many launch arguments are active.
    /// </summary>
    public static GameAdapterAuthoringSetupCheck CheckAuthoringSetup(
        GameAdapterPackageV2Manifest manifest,
        GameAdapterProfileSetupV2 setup)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(setup);
        // The manifest is validated here because this method takes a bare manifest, whereas
        // Materialize trusts the one already inside a compiled package.
        GameAdapterPackageV2Codec.ValidateManifestAndThrow(manifest);
        // With generate false, random names are only sampled and random passwords stay absent, so
        // nothing secret is created just to run the check.
        IReadOnlyDictionary<string, string> settings = ResolveSettings(manifest, setup.Settings, generate: false);
        // Authoring always applies today's rules; there is no allowance for values saved under
        // older rules here.
        RequireCurrentSettingRules(manifest, settings);

        var activePorts = manifest.Ports.Where(port => IsActive(port.When, settings)).ToArray();
        foreach (var (id, value) in setup.Ports)
        {
            // A port that exists but whose condition is off is refused just like an unknown one.
            // Materialize differs: it accepts such a port and ignores its value.
            var port = activePorts.FirstOrDefault(candidate => candidate.Id == id)
                ?? throw new ArgumentException($"The setup names an unknown or inactive port '{id}'.");
            // The range is inclusive at both ends, so MinimumPort and MaximumPort themselves pass.
            if (value < port.MinimumPort || value > port.MaximumPort)
                throw new ArgumentException($"The port '{id}' is outside its declared range.");
        }
        // A firewall rule counts only when its port is active and its own condition also holds.
        var activePortIds = activePorts.Select(port => port.Id).ToHashSet(StringComparer.Ordinal);
        var firewall = manifest.Firewall
            .Where(rule => activePortIds.Contains(rule.PortId) && IsActive(rule.When, settings))
            .ToArray();
        // Public firewall profiles need the caller's explicit consent.
        if (setup.ManageWindowsFirewall != false && !setup.AllowPublicFirewallProfile
            && firewall.Any(rule => rule.NetworkProfiles.Contains(GameAdapterFirewallProfile.Public)))
            throw new ArgumentException("The adapter declares a public firewall profile the setup did not allow.");
        int arguments = manifest.Launch.Arguments.Count(argument => IsActive(argument.When, settings));
        return new GameAdapterAuthoringSetupCheck(
            [.. activePorts.Select(port => port.Id)],
            [.. firewall.Select(rule => rule.Id)],
            arguments);
    }

    /// <summary>
    /// The schema-v2 profile a compiled package runs with for one setup: settings from the setup
    /// over the manifest's defaults (random names and passwords generated), the active ports with
    /// their setup values or defaults, and the firewall rules and launch arguments those settings
    /// switch on. Values saved under older rules pass when the setup says so.
    /// </summary>
    public static ServerProfile Materialize(
        CompiledGameAdapterPackageV2 package,
        GameAdapterProfileSetupV2 setup)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(setup);
        var manifest = package.Manifest;
        // Each call generates fresh random names and passwords for settings the setup leaves
        // empty, so two calls with the same setup can differ.
        IReadOnlyDictionary<string, string> settings = ResolveSettings(manifest, setup.Settings, generate: true);
        if (!setup.AcceptValuesSavedBeforeCurrentRules)
            RequireCurrentSettingRules(manifest, settings);

        var ports = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Unknown ports are judged against all of the package's ports, so a value for a port that
        // exists but is inactive passes and is then dropped.
        foreach (var unknown in setup.Ports.Keys.Where(key => !package.PortsById.ContainsKey(key)))
            throw new ArgumentException($"The setup names an unknown port '{unknown}'.");
        foreach (var port in manifest.Ports.Where(port => IsActive(port.When, settings)))
        {
            // A default port gets the same range check as a given one, so a manifest default
            // outside its range also throws.
            int value = setup.Ports.TryGetValue(port.Id, out int given) ? given : port.DefaultPort;
            if (value < port.MinimumPort || value > port.MaximumPort)
                throw new ArgumentException($"The port '{port.Id}' is outside its declared range.");
            ports[port.Id] = value;
        }

        // The id is fixed before arguments are built, because ProfileId arguments embed the same
        // Guid that becomes the profile's Id.
        var id = setup.ProfileId ?? Guid.NewGuid();
        // A Port argument is dropped when its port is not active, even if the argument's own
        // condition holds.
        var arguments = package.ArgumentList
            .Where(argument => IsActive(argument.When, settings)
                && (argument.Kind != GameAdapterValueKind.Port || ports.ContainsKey(argument.Value)))
            .Select(argument => ToLaunchArgument(argument, settings, id))
            .ToArray();
        // Rules are sorted by Id with ordinal order so the firewall list comes out in a stable
        // order whatever order FirewallById yields.
        var firewall = package.FirewallById.Values
            .Where(rule => ports.ContainsKey(rule.Requirement.PortName) && IsActive(rule.When, settings))
            .Select(rule => rule.Requirement)
            .OrderBy(rule => rule.Id, StringComparer.Ordinal)
            .ToArray();
        return new ServerProfile
        {
            SchemaVersion = SchemaVersions.ServerProfileV2,
            AdapterPackageV2 = new GameAdapterProfileV2Identity
            {
                PublisherId = manifest.PublisherId,
                SigningKeyId = package.SigningKeyId,
                Sequence = manifest.Sequence,
                UnsignedEnvelopeSha256 = package.UnsignedEnvelopeSha256,
                ArchiveSha256 = package.ArchiveSha256
            },
            Id = id,
            DisplayName = setup.ServerName ?? package.PackageMetadata.DisplayName,
            RouterNameBasis = setup.RouterNameBasis,
            Package = package.PackageMetadata with { FirewallRequirements = firewall },
            Launch = new ProcessLaunchConfiguration
            {
                ExecutableRelativePath = manifest.Launch.ExecutableRelativePath,
                WorkingDirectoryRelativePath = manifest.Launch.WorkingDirectoryRelativePath,
                Arguments = arguments
            },
            Network = new ServerNetworkConfiguration { Ports = ports },
            GameSettings = new Dictionary<string, string>(settings, StringComparer.OrdinalIgnoreCase),
            ManageWindowsFirewall = (setup.ManageWindowsFirewall ?? true) && package.Capabilities.SupportsWindowsFirewall,
            AllowPublicFirewallProfile = setup.AllowPublicFirewallProfile,
            InstallCopy = package.InstallCopy
        };
    }

    /// <summary>
    /// One value per declared setting to show before a server exists: the literal default, a
    /// sample generated name, or empty for a password generated at creation.
    /// </summary>
    public static IReadOnlyDictionary<string, string> PreviewDefaultSettings(GameAdapterPackageV2Manifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Random passwords preview as empty and a literal default that is null shows as empty, so
        // every declared setting has an entry.
        return manifest.Settings.ToDictionary(
            setting => setting.Id,
            setting => setting.DefaultKind switch
            {
                GameAdapterDefaultValueKind.RandomName => DefaultGameName.Sample(setting.CharacterPolicy),
                GameAdapterDefaultValueKind.Literal => setting.DefaultValue ?? string.Empty,
                _ => string.Empty
            },
            StringComparer.Ordinal);
    }

    private static LaunchArgument ToLaunchArgument(
        GameAdapterLaunchValue argument,
        IReadOnlyDictionary<string, string> settings,
        Guid profileId)
    {
        // Prefix and Suffix wrap Literal, Setting, SettingFirstItem and ProfileId values; a null
        // prefix or suffix concatenates as nothing.
        string Text(string value) => argument.Prefix + value + argument.Suffix;
        // Port and RootRelativePath use only the prefix, choosing the prefixed factory when one
        // exists; their suffix is never applied.
        return argument.Kind switch
        {
            GameAdapterValueKind.Literal => LaunchArgument.Literal(Text(argument.Value)),
            GameAdapterValueKind.Setting => LaunchArgument.Literal(Text(settings.GetValueOrDefault(argument.Value, string.Empty))),
            GameAdapterValueKind.SettingFirstItem => LaunchArgument.Literal(Text(GameAdapterMapList.First(settings[argument.Value]))),
            GameAdapterValueKind.ProfileId => LaunchArgument.Literal(Text(profileId.ToString(argument.Value))),
            GameAdapterValueKind.Port => argument.Prefix is null
                ? LaunchArgument.ProfilePort(argument.Value)
                : LaunchArgument.ProfilePortWithPrefix(argument.Prefix, argument.Value),
            GameAdapterValueKind.RootRelativePath => argument.Prefix is null
                ? LaunchArgument.RootRelativePath(argument.Value)
                : LaunchArgument.RootRelativePathWithPrefix(argument.Prefix, argument.Value),
            GameAdapterValueKind.JavaClassPathDirectory => new LaunchArgument
            {
                Kind = LaunchArgumentKind.PeldedexRootRelativeJavaClassPathDirectory,
                Value = argument.Value
            },
            GameAdapterValueKind.ModIdList => new LaunchArgument
            {
                Kind = LaunchArgumentKind.ModIdList,
                Value = argument.Value,
                Prefix = argument.Prefix
            },
            _ => throw new InvalidDataException("A launch value source is unsupported.")
        };
    }

    /// <summary>
    /// The declared settings whose stored value (or its absence, for a required setting) today's
    /// rules refuse. Values for settings the manifest does not declare are not reported.
    /// </summary>
    public static IReadOnlyList<GameAdapterSettingDefinition> FindRefusedSettings(
        GameAdapterPackageV2Manifest manifest,
        IReadOnlyDictionary<string, string> settings)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(settings);
        // A present value is judged by the codec. An absent one is refused only when it is
        // required and its literal default also fails, for example a null default. Absent
        // random-name or random-password settings are never reported.
        return [.. manifest.Settings.Where(definition => settings.TryGetValue(definition.Id, out string? value)
            ? !GameAdapterPackageV2Codec.IsAcceptedSettingValue(definition, value)
            : definition.Required && definition.DefaultKind == GameAdapterDefaultValueKind.Literal
                && !GameAdapterPackageV2Codec.IsAcceptedSettingValue(definition, definition.DefaultValue))];
    }

    /// <summary>
    /// Throws when a value breaks its setting's rules or a declared constraint between settings.
    /// </summary>
    public static void RequireCurrentSettingRules(
        GameAdapterPackageV2Manifest manifest,
        IReadOnlyDictionary<string, string> settings)
    {
        var refused = FindRefusedSettings(manifest, settings);
        // Only the first refused setting is named in the message.
        if (refused.Count != 0)
            throw new InvalidDataException($"The setting '{refused[0].Id}' has a value its package refuses.");
        foreach (var definition in manifest.Settings)
        {
            // Constraints apply only when both settings have values; a missing side skips the
            // check.
            if (!settings.TryGetValue(definition.Id, out string? value)) continue;
            foreach (var constraint in definition.Constraints)
            {
                if (!settings.TryGetValue(constraint.OtherSettingId, out string? other)) continue;
                bool broken = constraint.Kind switch
                {
                    GameAdapterSettingConstraintKind.DistinctFrom => string.Equals(value, other, StringComparison.Ordinal),
                    GameAdapterSettingConstraintKind.NotContainedIn => value.Length > 0 && other.Contains(value, StringComparison.OrdinalIgnoreCase),
                    _ => false,
                };
                if (broken)
                    throw new InvalidDataException($"The setting '{definition.Id}' breaks its constraint against '{constraint.OtherSettingId}'.");
            }
        }
    }

    private static IReadOnlyDictionary<string, string> ResolveSettings(
        GameAdapterPackageV2Manifest manifest,
        IReadOnlyDictionary<string, string> given,
        bool generate)
    {
        // Setting ids are matched ordinally here, so "Port" and "port" are different settings.
        var byId = manifest.Settings.ToDictionary(setting => setting.Id, StringComparer.Ordinal);
        foreach (string id in given.Keys)
        {
            // The public-firewall field id is tolerated as a setup key but is never copied into
            // the resolved settings, because the loop below only walks declared settings.
            if (!byId.ContainsKey(id) && id != GameAdapterProfileSetupV2.AllowPublicFirewallProfileFieldId)
                throw new ArgumentException($"The setup names an unknown setting '{id}'.");
        }
        var resolved = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var definition in manifest.Settings)
        {
            // A given value wins even when empty; defaults are used only for settings the setup
            // omits.
            if (given.TryGetValue(definition.Id, out string? value))
                resolved[definition.Id] = value;
            else if (definition.DefaultKind == GameAdapterDefaultValueKind.Literal && definition.DefaultValue is not null)
                resolved[definition.Id] = definition.DefaultValue;
            else if (definition.DefaultKind == GameAdapterDefaultValueKind.RandomName)
                resolved[definition.Id] = generate
                    ? DefaultGameName.Create(definition.CharacterPolicy)
                    : DefaultGameName.Sample(definition.CharacterPolicy);
            else if (definition.DefaultKind == GameAdapterDefaultValueKind.RandomPassword && generate)
                resolved[definition.Id] = TemporaryGamePassword.Create();
        }
        return resolved;
    }

    /// <summary>
    /// A null condition is always active. Otherwise the setting must be present and equal the
    /// expected value exactly and case-sensitively, so a missing setting makes the item inactive.
    /// </summary>
    private static bool IsActive(GameAdapterCondition? condition, IReadOnlyDictionary<string, string> settings) =>
        condition is null
        || settings.TryGetValue(condition.SettingId, out string? value)
            && string.Equals(value, condition.EqualsValue, StringComparison.Ordinal);
}
