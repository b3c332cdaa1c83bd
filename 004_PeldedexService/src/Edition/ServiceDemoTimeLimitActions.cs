/*
 * Carries out the demo limit's actions through the service's own components. The supervisor stops
 * a server, the backup coordinator creates its backup, and the warning coordinator sends an owner
 * message to its players. The server's name comes from its stored profile.
 */
using Peldedex.Core.Edition;
using Peldedex.Core.Notifications;
using Peldedex.Core.Persistence;
using Peldedex.Service.Games;
using Peldedex.Service.Notifications;
using Peldedex.Service.Supervisor;

namespace Peldedex.Service.Edition;

/// <summary>
/// What the demo time limit does to a server: stop it through the supervisor, back it up through
/// the backup coordinator, and warn its players with an owner message.
/// </summary>
internal sealed class ServiceDemoTimeLimitActions : IDemoTimeLimitActions
{
    private readonly GameServerSupervisor _supervisor;
    private readonly CoreKeeperBackupCoordinator _backups;
    private readonly PlayerWarningCoordinator _warnings;
    private readonly ServerProfileStore _profiles;

    public ServiceDemoTimeLimitActions(
        GameServerSupervisor supervisor,
        CoreKeeperBackupCoordinator backups,
        PlayerWarningCoordinator warnings,
        ServerProfileStore profiles)
    {
        _supervisor = supervisor;
        _backups = backups;
        _warnings = warnings;
        _profiles = profiles;
    }

    public Task StopAsync(Guid profileId, CancellationToken cancellationToken)
        => _supervisor.StopAsync(profileId, cancellationToken);

    public async Task<bool> BackupAsync(Guid profileId, CancellationToken cancellationToken)
    {
        // Success is reported only by returning; a failed backup surfaces as an exception, which
        // the caller turns into false.
        await _backups.CreateAsync(profileId, cancellationToken).ConfigureAwait(false);
        return true;
    }

    public Task WarnPlayersAsync(Guid profileId, TimeSpan remaining, CancellationToken cancellationToken)
        => _warnings.SendOwnerMessageAsync(
            new SendPlayerMessagePayload(
                profileId,
                $"This demo server stops in {DemoEditionLimits.FormatDuration(Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes)))}."),
            cancellationToken);

    public async Task<string> GetServerNameAsync(Guid profileId, CancellationToken cancellationToken)
        => (await _profiles.GetAsync(profileId, cancellationToken).ConfigureAwait(false))?.DisplayName ?? profileId.ToString();
}
