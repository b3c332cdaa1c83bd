/*
 * Turns an Add-server request into a ServerProfile for a compiled V2 game adapter package. Create
 * checks that the request names the selected package, then routes each setup entry to the
 * public-firewall consent flag, a declared setting or a declared port, and rejects anything else.
 * The collected values go to GameAdapterProfileV2Materializer.Materialize, which builds the
 * profile.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using System.Globalization;

namespace Peldedex.Service.GameAdapters;

internal static class GameAdapterV2ProfileFactory
{
    internal static ServerProfile Create(
        CompiledGameAdapterPackageV2 package,
        AddGameServerPayload payload,
        string serverName = null)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(payload);
        if (!string.Equals(
            payload.PackageId,
            package.Manifest.PackageId,
            StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The Add-server request does not match the selected signed package.");
        }
        // The display name is compared only when no server name is passed, and a null DisplayName
        // skips the check.
        if (serverName is null
            && payload.DisplayName is not null
            && !string.Equals(
                payload.DisplayName,
                package.Manifest.Presentation.DisplayName,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The Add-server display identity does not match the selected signed package.");
        }
        Dictionary<string, string> settings = new(StringComparer.Ordinal);
        Dictionary<string, int> ports = new(StringComparer.Ordinal);
        bool allowPublicFirewall = false;
        // A null Settings collection is treated as empty, so the profile gets no settings or
        // ports.
        foreach ((string? id, string? value) in payload.Settings
            ?? new Dictionary<string, string>(StringComparer.Ordinal))
        {
            if (id is null || value is null)
            {
                throw new InvalidDataException("An Add-server setup value is absent.");
            }
            // The consent key is checked before the package lookups, so it never lands in settings
            // even if the package declares an id with the same name.
            if (string.Equals(
                id,
                "allow-public-firewall",
                StringComparison.Ordinal))
            {
                if (!bool.TryParse(value, out allowPublicFirewall))
                {
                    throw new InvalidDataException(
                        "The Windows Public-network firewall consent value is invalid.");
                }
                continue;
            }
            // Settings are looked up before ports, so an id declared as both is handled as a
            // setting.
            if (package.SettingsById.TryGetValue(
                id,
                out GameAdapterSettingDefinition? setting))
            {
                settings.Add(
                    id,
                    setting.Kind == GameAdapterSettingKind.Boolean
                        ? ParseBoolean(value, id)
                        : value);
                continue;
            }
            if (package.PortsById.ContainsKey(id))
            {
                // NumberStyles.None rejects signs and whitespace. The round-trip comparison
                // rejects leading zeros: "080" parses to 80, and "80" differs from "080".
                if (!int.TryParse(
                    value,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out int port)
                    || !string.Equals(
                        port.ToString(CultureInfo.InvariantCulture),
                        value,
                        StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "Adapter port '" + id + "' must be a canonical decimal integer.");
                }
                ports.Add(id, port);
                continue;
            }
            throw new InvalidDataException(
                "The Add-server request contains a setup field not declared by the selected package.");
        }
        return GameAdapterProfileV2Materializer.Materialize(
            package,
            new GameAdapterProfileSetupV2
            {
                ServerName = serverName,
                Settings = settings,
                Ports = ports,
                ManageWindowsFirewall = package.Capabilities.SupportsWindowsFirewall,
                AllowPublicFirewallProfile = allowPublicFirewall
            });
    }

    /// <summary>
    /// Normalizes to lowercase: bool.TryParse accepts "TRUE" or " true ", and both are stored as
    /// "true".
    /// </summary>
    private static string ParseBoolean(string value, string id)
    {
        if (!bool.TryParse(value, out bool parsed))
        {
            throw new InvalidDataException(
                "Adapter Boolean setting '" + id + "' is invalid.");
        }
        return parsed ? "true" : "false";
    }
}
