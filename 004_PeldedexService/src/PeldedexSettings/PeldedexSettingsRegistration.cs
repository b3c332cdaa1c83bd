using Peldedex.Service.Backups;
using Peldedex.Service.HostPower;
using Peldedex.Service.ManagedPorts;
using Peldedex.Service.Notifications;
using Peldedex.Service.RemotePortal;
using Microsoft.Extensions.DependencyInjection;

namespace Peldedex.Service.PeldedexSettings;

/// <summary>
/// Registers the restore phrase store, the settings groups, and the backup coordinator.
/// </summary>
internal static class PeldedexSettingsRegistration
{
	/// <summary>
	/// Groups are registered in the order GetServices later hands them to the coordinator, so
	/// inserting a group here changes that order.
	/// </summary>
	public static void Add(IServiceCollection services)
	{
		// Two registrations of the one store: the coordinator reads the key, and diagnostics read the phrase
		// through IDiagnosticSecretProvider.
		services.AddSingleton<RestorePhraseStore>();
		// Resolving through the concrete registration hands out the same instance. A separate
		// registration would build a second store with its own gate and its own cached key.
		services.AddSingleton<IDiagnosticSecretProvider>(provider => provider.GetRequiredService<RestorePhraseStore>());
		// Every collaborator is resolved inside its factory: the coordinator takes these groups and the
		// coordinators they point at are resolved only when needed, so holding references here recurses.
		services.AddSingleton<IPeldedexSettingsGroup>(p => new DiscordSettingsGroup(p.GetRequiredService<Core.Paths.PeldedexPaths>(),
			p.GetRequiredService<DiscordSecretStore>(), () => p.GetService<DiscordCoordinator>()));
		// GetService rather than GetRequiredService: each lambda returns null when that
		// coordinator is not registered, so a group must handle a null target.
		services.AddSingleton<IPeldedexSettingsGroup>(p => new RemotePortalSettingsGroup(p.GetRequiredService<Core.Paths.PeldedexPaths>(),
			p.GetRequiredService<RemotePortalSecretStore>(), p.GetRequiredService<Core.Persistence.ServerProfileStore>(),
			() => p.GetService<RemotePortalCoordinator>()));
		services.AddSingleton<IPeldedexSettingsGroup>(p => new ManagedPortsSettingsGroup(p.GetRequiredService<Core.Paths.PeldedexPaths>(),
			p.GetRequiredService<ManagedPortsSecretStore>(), () => p.GetService<ManagedPortsCoordinator>()));
		services.AddSingleton<IPeldedexSettingsGroup>(p => new HostScheduleSettingsGroup(p.GetRequiredService<Core.Paths.PeldedexPaths>(),
			() => p.GetService<HostPowerCoordinator>()));
		services.AddSingleton<IPeldedexSettingsGroup>(p => new EmailSettingsGroup(p.GetRequiredService<Core.Paths.PeldedexPaths>(),
			p.GetRequiredService<EmailSecretStore>(), () => p.GetService<EmailNotificationChannel>()));
		services.AddSingleton<IPeldedexSettingsGroup>(p => new WeeklyDigestSettingsGroup(p.GetRequiredService<Core.Paths.PeldedexPaths>(),
			() => p.GetService<WeeklyDigestCoordinator>()));
		services.AddSingleton<IPeldedexSettingsGroup>(p => new PlayerWarningsSettingsGroup(p.GetRequiredService<Core.Paths.PeldedexPaths>(),
			() => p.GetService<PlayerWarningCoordinator>()));
		services.AddSingleton<IPeldedexSettingsGroup>(p => new WebPasswordSettingsGroup(p.GetRequiredService<Core.Paths.PeldedexPaths>()));
		// The only group built without PeldedexPaths. Its one dependency is reached lazily.
		services.AddSingleton<IPeldedexSettingsGroup>(p => new OffsiteSettingsGroup(() => p.GetService<OffsiteBackupCoordinator>()));
		services.AddSingleton<IPeldedexSettingsGroup>(p => new PreferencesSettingsGroup(p.GetRequiredService<Core.Paths.PeldedexPaths>()));
		// Built by hand so the offsite coordinator stays behind a lambda like the groups' targets.
		services.AddSingleton(p => new PeldedexSettingsBackupCoordinator(
			p.GetRequiredService<Core.Paths.PeldedexPaths>(),
			p.GetRequiredService<RestorePhraseStore>(),
			p.GetServices<IPeldedexSettingsGroup>(),
			p.GetRequiredService<Core.Persistence.ServerProfileStore>(),
			() => p.GetService<OffsiteBackupCoordinator>(),
			p.GetRequiredService<TimeProvider>(),
			p.GetRequiredService<Microsoft.Extensions.Logging.ILogger<PeldedexSettingsBackupCoordinator>>()));
	}
}
