/*
 * Each class here is one named settings group: capture turns a feature's saved configuration into
 * a plain JSON element, and secrets such as keys and passwords into a second, optional element,
 * while apply writes both back on the receiving host. Capture reads the feature's files and secret
 * stores directly, or asks its coordinator for its settings, and returns null when there is
 * nothing to carry. Apply mostly goes through a coordinator fetched from a delegate at call time
 * and throws InvalidOperationException when it is null. The local web password is the exception:
 * it is written straight to its own store. Apply returns a note for the user when part of a group
 * could not be restored, otherwise null.
 */
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Networking;
using Peldedex.Core.Notifications;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Power;
using Peldedex.Core.RemotePortal;
using Peldedex.Service.HostPower;
using Peldedex.Service.ManagedPorts;
using Peldedex.Service.Notifications;
using Peldedex.Service.RemotePortal;

namespace Peldedex.Service.PeldedexSettings;

/// <summary>The Remote Portal, through its own coordinator where it is running.</summary>
/// <remarks>
/// The portal's own configuration file is also handled as a file, on the chance that the
/// portal is switched off; this one carries the key and the start codes, which makes it
/// sensitive.
/// </remarks>
internal sealed class RemotePortalSettingsGroup(
    PeldedexPaths paths,
    RemotePortalSecretStore secrets,
    ServerProfileStore profiles,
    Func<RemotePortalCoordinator?> coordinator) : IPeldedexSettingsGroup
{
    public string Id => "remotePortal";

    public async Task<CapturedSettingsGroup?> CaptureAsync(CancellationToken cancellationToken)
    {
        // The group is skipped only when both files are missing; if just one of them exists, the
        // configuration is still read through its store and the group is captured.
        if (!File.Exists(paths.RemotePortalConfigurationPath) && !File.Exists(paths.RemotePortalSecretsPath))
        {
            return null;
        }

        RemotePortalConfiguration configuration = await new RemotePortalConfigurationStore(paths)
            .GetAsync(cancellationToken)
            .ConfigureAwait(false);
        // Passwords are keyed by profile id, and a profile with no stored password is left out
        // rather than stored as null. For example, three profiles with passwords on two of them
        // give a two-entry map.
        Dictionary<Guid, string> passwords = [];
        foreach (ServerProfile profile in await profiles.ListAsync(cancellationToken).ConfigureAwait(false))
        {
            string? password = await secrets.GetRemoteStartPasswordAsync(profile.Id, cancellationToken).ConfigureAwait(false);
            if (password is not null)
            {
                passwords[profile.Id] = password;
            }
        }

        // The configuration holds no public IPv4 override, so a restore always saves the portal with
        // no override on the receiving host.
        JsonElement plain = SettingsJson.ToElement(configuration);
        // The key may be null; it is captured as a null value in the secrets element, not dropped.
        string? apiKey = await secrets.GetApiKeyAsync(cancellationToken).ConfigureAwait(false);
        return new CapturedSettingsGroup(
            plain,
            SettingsJson.ToElement(new RemotePortalSettingsSecrets(apiKey, passwords)));
    }

    public async Task<string?> ApplyAsync(
        JsonElement plain,
        JsonElement? secretsElement,
        LocalServerLookup servers,
        CancellationToken cancellationToken)
    {
        // The coordinator is resolved here rather than at construction, so a portal that is not
        // running makes apply fail before anything is saved.
        RemotePortalCoordinator portal = coordinator() ?? throw new InvalidOperationException(
            "The Remote Portal is not available in this Peldedex Service.");
        RemotePortalConfiguration configuration = SettingsJson.Read<RemotePortalConfiguration>(plain);

        // With no secrets element, neither the key nor the start codes can come across, so whether
        // the portal may stay enabled depends on a key already on this host. For example, Enabled
        // true but no local key saves the portal with Enabled false and returns the note.
        if (secretsElement is not { } secretsJson)
        {
            bool hasApiKey = await secrets.HasApiKeyAsync(cancellationToken).ConfigureAwait(false);
            bool allowedToRun = hasApiKey;
            // The key slot is given null here, the same position that carries the captured key in
            // the branch below.
            await portal.SaveAsync(
                new SaveRemotePortalConfigurationPayload(
                    allowedToRun ? configuration : configuration with { Enabled = false },
                    null,
                    false),
                cancellationToken).ConfigureAwait(false);
            return allowedToRun
                ? null
                : "The Remote Portal was restored switched off: its key needs the restore phrase.";
        }

        // A snapshot that carried no key saves the portal switched off, whatever key this host may
        // already hold.
        RemotePortalSettingsSecrets fromSecrets = SettingsJson.Read<RemotePortalSettingsSecrets>(secretsJson);
        await portal.SaveAsync(
            new SaveRemotePortalConfigurationPayload(
                fromSecrets.ApiKey is null ? configuration with { Enabled = false } : configuration,
                fromSecrets.ApiKey,
                false),
            cancellationToken).ConfigureAwait(false);

        (Dictionary<Guid, string> passwords, int skipped) = SettingsJson.MapServers(
            fromSecrets.RemoteStartPasswords,
            servers,
            false);
        // Passwords are set one by one through the coordinator, after the configuration save
        // above, so a failure partway leaves the configuration saved and only some passwords set.
        foreach ((Guid id, string password) in passwords)
        {
            await portal.SetRemoteStartPasswordAsync(
                new SetRemoteStartPasswordPayload(id, password),
                cancellationToken).ConfigureAwait(false);
        }

        // The skipped count from the mapping becomes the group's result, so unmatched servers are
        // reported back rather than silently lost.
        string? note = SettingsJson.SkippedNote(skipped, "remote-start password");
        return note;
    }
}

/// <summary>The router password of Managed Ports.</summary>
internal sealed record ManagedPortsSettingsSecrets(string? RouterPassword);

/// <summary>The Managed Ports feature, through its coordinator where it is running.</summary>
internal sealed class ManagedPortsSettingsGroup(
    PeldedexPaths paths,
    ManagedPortsSecretStore secrets,
    Func<ManagedPortsCoordinator?> coordinator) : IPeldedexSettingsGroup
{
    public string Id => "managedPorts";

    public async Task<CapturedSettingsGroup?> CaptureAsync(CancellationToken cancellationToken)
    {
        // Only the configuration file is checked; the router password is read from its own store
        // and may be null, which is still written into the secrets element.
        if (!File.Exists(paths.ManagedPortsConfigurationPath))
        {
            return null;
        }

        ManagedPortsConfiguration configuration = await new ManagedPortsConfigurationStore(paths)
            .GetAsync(cancellationToken)
            .ConfigureAwait(false);
        JsonElement plain = SettingsJson.ToElement(configuration);
        string? password = await secrets.GetPasswordAsync(cancellationToken).ConfigureAwait(false);
        return new CapturedSettingsGroup(
            plain,
            SettingsJson.ToElement(new ManagedPortsSettingsSecrets(password)));
    }

    public async Task<string?> ApplyAsync(
        JsonElement plain,
        JsonElement? secretsElement,
        LocalServerLookup servers,
        CancellationToken cancellationToken)
    {
        ManagedPortsCoordinator portal = coordinator() ?? throw new InvalidOperationException(
            "Managed Ports is not available in this Peldedex Service.");
        ManagedPortsConfiguration configuration = SettingsJson.Read<ManagedPortsConfiguration>(plain);
        // Without a secrets element the router password passed on is null, and the configuration
        // is saved anyway. Unlike the Remote Portal and email groups, this group never returns a
        // note.
        string? routerPassword = secretsElement is not { } secretsJson
            ? null
            : SettingsJson.Read<ManagedPortsSettingsSecrets>(secretsJson).RouterPassword;
        await portal.SaveAsync(
            new ManagedPortsSavePayload(configuration, routerPassword, false),
            cancellationToken).ConfigureAwait(false);
        return null;
    }
}

/// <summary>The host schedule, applied through its coordinator.</summary>
internal sealed class HostScheduleSettingsGroup(
    PeldedexPaths paths,
    Func<HostPowerCoordinator?> coordinator) : IPeldedexSettingsGroup
{
    public string Id => "hostSchedule";

    public async Task<CapturedSettingsGroup?> CaptureAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(paths.HostScheduleConfigurationPath))
        {
            return null;
        }

        // A new store is built for each capture, reading the schedule file that was just checked.
        PortableHostScheduleStore store = new(paths);
        HostSleepScheduleConfiguration configuration = await store
            .LoadConfigurationAsync(cancellationToken)
            .ConfigureAwait(false);
        // The schedule has no secret part, so the secrets element is null.
        return new CapturedSettingsGroup(SettingsJson.ToElement(configuration), null);
    }

    public async Task<string?> ApplyAsync(
        JsonElement plain,
        JsonElement? secrets,
        LocalServerLookup servers,
        CancellationToken cancellationToken)
    {
        HostPowerCoordinator portal = coordinator() ?? throw new InvalidOperationException(
            "The host schedule is not available in this Peldedex Service.");
        HostSleepScheduleConfiguration configuration = SettingsJson.Read<HostSleepScheduleConfiguration>(plain);
        // Only these four fields of the captured configuration reach the coordinator; any other
        // field in the JSON is read but not applied.
        await portal.SetScheduleAsync(
            new SetHostSchedulePayload(
                configuration.AllDay,
                configuration.WakeMode,
                configuration.ExternalWakeTargetLocalTime,
                configuration.SleepLocalTime),
            cancellationToken).ConfigureAwait(false);
        return null;
    }
}

/// <summary>The email channel: its settings plus the password.</summary>
internal sealed record EmailSettingsSecrets(EmailSettings Settings, string? Password);

/// <summary>
/// Email, with its stored password. The password is restored only when the phrase is unlocked;
/// without it, the whole group is left alone rather than wiping what the receiving host already has.
/// </summary>
internal sealed class EmailSettingsGroup(
    PeldedexPaths paths,
    EmailSecretStore secrets,
    Func<EmailNotificationChannel?> channel) : IPeldedexSettingsGroup
{
    public string Id => "email";

    public async Task<CapturedSettingsGroup?> CaptureAsync(CancellationToken cancellationToken)
    {
        // Both the file and a non-null stored value are needed. The plain part is an empty object
        // because every email setting, not only the password, travels in the secrets element.
        if (!File.Exists(paths.EmailSecretsPath))
        {
            return null;
        }

        EmailSecretSettings? stored = await secrets.GetAsync(cancellationToken).ConfigureAwait(false);
        if (stored is null)
        {
            return null;
        }

        JsonElement plain = SettingsJson.ToElement(new { });
        return new CapturedSettingsGroup(
            plain,
            SettingsJson.ToElement(new EmailSettingsSecrets(stored.Settings, stored.Password)));
    }

    public async Task<string?> ApplyAsync(
        JsonElement plain,
        JsonElement? secretsElement,
        LocalServerLookup servers,
        CancellationToken cancellationToken)
    {
        // This check comes before the channel is resolved, so a missing secrets element returns
        // the note even on a host where email is not available, and nothing on the host is
        // touched.
        if (secretsElement is not { } secretsJson)
        {
            return "Email was left as it is: all of its settings need the restore phrase.";
        }

        EmailNotificationChannel notifications = channel()
            ?? throw new InvalidOperationException("Email is not available in this Peldedex Service.");
        EmailSettingsSecrets fromSecrets = SettingsJson.Read<EmailSettingsSecrets>(secretsJson);
        // The final argument is derived from the password: it is true exactly when the captured
        // password is null.
        await notifications.SaveAsync(
            new SaveEmailSettingsPayload(fromSecrets.Settings, fromSecrets.Password, fromSecrets.Password is null),
            cancellationToken).ConfigureAwait(false);
        return null;
    }
}

/// <summary>The weekly digest settings.</summary>
internal sealed class WeeklyDigestSettingsGroup(
    PeldedexPaths paths,
    Func<WeeklyDigestCoordinator?> coordinator) : IPeldedexSettingsGroup
{
    public string Id => "weeklyDigest";

    public async Task<CapturedSettingsGroup?> CaptureAsync(CancellationToken cancellationToken)
    {
        // Capture needs both the file and a running coordinator, and reads the settings through
        // the coordinator rather than from the file. A file present with no coordinator yields no
        // group.
        if (!File.Exists(paths.WeeklyDigestConfigurationPath) || coordinator() is not { } portal)
        {
            return null;
        }

        WeeklyDigestSettings settings = await portal.GetSettingsAsync(cancellationToken).ConfigureAwait(false);
        return new CapturedSettingsGroup(SettingsJson.ToElement(settings), null);
    }

    public async Task<string?> ApplyAsync(
        JsonElement plain,
        JsonElement? secrets,
        LocalServerLookup servers,
        CancellationToken cancellationToken)
    {
        // Unlike capture, which quietly skips a missing coordinator, apply throws.
        WeeklyDigestCoordinator portal = coordinator()
            ?? throw new InvalidOperationException("The weekly digest is not available in this Peldedex Service.");
        await portal.SaveSettingsAsync(SettingsJson.Read<WeeklyDigestSettings>(plain), cancellationToken)
            .ConfigureAwait(false);
        return null;
    }
}

/// <summary>The player warning settings.</summary>
internal sealed class PlayerWarningsSettingsGroup(
    PeldedexPaths paths,
    Func<PlayerWarningCoordinator?> coordinator) : IPeldedexSettingsGroup
{
    public string Id => "playerWarnings";

    public async Task<CapturedSettingsGroup?> CaptureAsync(CancellationToken cancellationToken)
    {
        // Same rule as the weekly digest: the file must exist and the coordinator must be running,
        // and the settings come from the coordinator.
        if (!File.Exists(paths.PlayerWarningsConfigurationPath) || coordinator() is not { } portal)
        {
            return null;
        }

        PlayerWarningSettings settings = await portal.GetSettingsAsync(cancellationToken).ConfigureAwait(false);
        return new CapturedSettingsGroup(SettingsJson.ToElement(settings), null);
    }

    public async Task<string?> ApplyAsync(
        JsonElement plain,
        JsonElement? secrets,
        LocalServerLookup servers,
        CancellationToken cancellationToken)
    {
        // Apply throws when no coordinator is running, even though capture on such a host would
        // return null.
        PlayerWarningCoordinator portal = coordinator()
            ?? throw new InvalidOperationException("Player warnings are not available in this Peldedex Service.");
        await portal.SaveSettingsAsync(SettingsJson.Read<PlayerWarningSettings>(plain), cancellationToken)
            .ConfigureAwait(false);
        return null;
    }
}

/// <summary>
/// The Local Web's own password, kept as its verifier rather than the password itself.
/// </summary>
internal sealed class WebPasswordSettingsGroup(PeldedexPaths paths) : IPeldedexSettingsGroup
{
    public string Id => "webPassword";

    /// <summary>
    /// No file check here; a null verifier from the store is what marks a host without a local web
    /// password.
    /// </summary>
    public async Task<CapturedSettingsGroup?> CaptureAsync(CancellationToken cancellationToken)
    {
        WebAccessPasswordStore store = new(paths);
        WebAccessPasswordVerifier? verifier = await store.GetAsync(cancellationToken).ConfigureAwait(false);
        if (verifier is null)
        {
            return null;
        }

        // The verifier is the whole content, so it goes into the secrets element and the plain
        // part is an empty object.
        return new CapturedSettingsGroup(
            SettingsJson.ToElement(new { }),
            SettingsJson.ToElement(verifier));
    }

    public async Task<string?> ApplyAsync(
        JsonElement plain,
        JsonElement? secretsElement,
        LocalServerLookup servers,
        CancellationToken cancellationToken)
    {
        // Without the secrets element the existing verifier on this host is kept rather than
        // cleared.
        if (secretsElement is not { } secretsJson)
        {
            return "The Local Web password was left as it is: it needs the restore phrase.";
        }

        WebAccessPasswordVerifier verifier = SettingsJson.Read<WebAccessPasswordVerifier>(secretsJson);
        // The verifier is written straight to the store through a fresh instance, with no
        // coordinator, so this group cannot fail for want of a running feature.
        await new WebAccessPasswordStore(paths).SetVerifierAsync(verifier, cancellationToken).ConfigureAwait(false);
        return null;
    }
}
