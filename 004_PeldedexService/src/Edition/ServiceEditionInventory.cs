using Microsoft.Extensions.DependencyInjection;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Service.Backups;

namespace Peldedex.Service.Edition;

/// <summary>
/// The servers, their recorded status and their local backup counts, as the edition coordinator
/// sums them up. The backup source is resolved at the call, so building this inventory builds no
/// backup machinery.
/// </summary>
internal sealed class ServiceEditionInventory : IEditionInventory
{
    private readonly ServerProfileStore _profiles;
    private readonly ServerRuntimeStateStore _runtime;
    private readonly IServiceProvider _provider;

    public ServiceEditionInventory(ServerProfileStore profiles, ServerRuntimeStateStore runtime, IServiceProvider provider)
    {
        _profiles = profiles;
        _runtime = runtime;
        _provider = provider;
    }

    public async Task<IReadOnlyList<(Guid ProfileId, string Name)>> ListServersAsync(CancellationToken cancellationToken)
        => (await _profiles.ListAsync(cancellationToken).ConfigureAwait(false))
            .Select(profile => (profile.Id, profile.DisplayName))
            .ToArray();

    public Task<ServerStatus?> GetStatusAsync(Guid profileId, CancellationToken cancellationToken)
        => _runtime.GetAsync(profileId, cancellationToken);

    public async Task<int> CountLocalBackupsAsync(Guid profileId, CancellationToken cancellationToken)
    {
        var backups = _provider.GetService<IOffsiteLocalBackups>();
        var catalog = backups is null ? null : await backups.GetCatalogAsync(profileId, cancellationToken).ConfigureAwait(false);
        return catalog?.Backups.Count ?? 0;
    }
}
