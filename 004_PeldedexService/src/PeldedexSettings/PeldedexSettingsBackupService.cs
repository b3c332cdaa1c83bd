/*
 * Supplies PeriodicWorker with a two-minute first delay and a thirty-minute interval, and has each
 * run call the coordinator's scheduled check; a failed run produces only a warning that names the
 * exception type.
 */
using Peldedex.Service.Hosting;
using Peldedex.Service.RemotePortal;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.PeldedexSettings;

/// <summary>
/// Asks the coordinator, every thirty minutes, whether a backup is due.
/// </summary>
internal sealed class PeldedexSettingsBackupService : PeriodicWorker
{
	private readonly PeldedexSettingsBackupCoordinator _coordinator;
	private readonly ILogger<PeldedexSettingsBackupService> _logger;

	public PeldedexSettingsBackupService(PeldedexSettingsBackupCoordinator coordinator, TimeProvider time,
		ILogger<PeldedexSettingsBackupService> logger) : base(time)
	{
		_coordinator = coordinator;
		_logger = logger;
	}

	protected override TimeSpan FirstRunDelay => TimeSpan.FromMinutes(2);
	protected override TimeSpan Interval => TimeSpan.FromMinutes(30);

	/// <summary>
	/// Passes the coordinator's task back as it is, with no awaiting or catching here, and forwards
	/// the stopping token so shutdown can cancel a check in progress.
	/// </summary>
	protected override Task RunOnceAsync(CancellationToken stoppingToken) => _coordinator.RunScheduledAsync(stoppingToken);

	protected override void OnRunFailed(Exception exception) =>
		// Exception type only.
		_logger.LogWarning("The Peldedex settings backup check failed ({Type}).", exception.GetType().Name);
}
