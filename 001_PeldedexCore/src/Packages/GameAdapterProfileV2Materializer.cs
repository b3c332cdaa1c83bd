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
        GameAdapterPackageV2Codec.ValidateManifestAndThrow(manifest);
        IReadOnlyDictionary<string, string> settings = ResolveSettings(manifest, setup.Settings);
        RequireCurrentSettingRules(manifest, settings);

        var activePorts = manifest.Ports.Where(port => IsActive(port.When, settings)).ToArray();
        foreach (var (id, value) in setup.Ports)
        {
            var port = activePorts.FirstOrDefault(candidate => candidate.Id == id)
                ?? throw new ArgumentException($"The setup names an unknown or inactive port '{id}'.");
            if (value < port.MinimumPort || value > port.MaximumPort)
                throw new ArgumentException($"The port '{id}' is outside its declared range.");
        }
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
    /// The declared settings whose stored value (or its absence, for a required setting) today's
    /// rules refuse. Values for settings the manifest does not declare are not reported.
    /// </summary>
    public static IReadOnlyList<GameAdapterSettingDefinition> FindRefusedSettings(
        GameAdapterPackageV2Manifest manifest,
        IReadOnlyDictionary<string, string> settings)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(settings);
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
        if (refused.Count != 0)
            throw new InvalidDataException($"The setting '{refused[0].Id}' has a value its package refuses.");
        foreach (var definition in manifest.Settings)
        {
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
        IReadOnlyDictionary<string, string> given)
    {
        var byId = manifest.Settings.ToDictionary(setting => setting.Id, StringComparer.Ordinal);
        foreach (string id in given.Keys)
        {
            if (!byId.ContainsKey(id) && id != GameAdapterProfileSetupV2.AllowPublicFirewallProfileFieldId)
                throw new ArgumentException($"The setup names an unknown setting '{id}'.");
        }
        var resolved = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var definition in manifest.Settings)
        {
            if (given.TryGetValue(definition.Id, out string? value))
                resolved[definition.Id] = value;
            else if (definition.DefaultKind == GameAdapterDefaultValueKind.Literal && definition.DefaultValue is not null)
                resolved[definition.Id] = definition.DefaultValue;
            else if (definition.DefaultKind == GameAdapterDefaultValueKind.RandomName)
                resolved[definition.Id] = DefaultGameName.Sample(definition.CharacterPolicy);
        }
        return resolved;
    }

    private static bool IsActive(GameAdapterCondition? condition, IReadOnlyDictionary<string, string> settings) =>
        condition is null
        || settings.TryGetValue(condition.SettingId, out string? value)
            && string.Equals(value, condition.EqualsValue, StringComparison.Ordinal);
}
