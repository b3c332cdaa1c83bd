using Peldedex.Core.Edition;
using Peldedex.Core.WindowsIntegration;
using Peldedex.Service.Firewall;

namespace Peldedex.Service.Edition;

/// <summary>
/// The elevated broker's scheduled task, refused while the edition holds administrator approval
/// back. Describing and removing the task stay allowed, so a demo can still clean up.
/// </summary>
internal sealed class EditionGatedElevatedBrokerTaskScheduler : IElevatedBrokerTaskScheduler
{
    private readonly IElevatedBrokerTaskScheduler _inner;
    private readonly PeldedexEditionCoordinator _edition;

    public EditionGatedElevatedBrokerTaskScheduler(IElevatedBrokerTaskScheduler inner, PeldedexEditionCoordinator edition)
    {
        _inner = inner;
        _edition = edition;
    }

    public ElevatedBrokerTaskStatus Describe() => _inner.Describe();

    public void Register()
    {
        _edition.ThrowIfHeld(HeldBackFeatureIds.AdministratorApproval);
        _inner.Register();
    }

    public void Unregister() => _inner.Unregister();

    public IElevatedProcessHandle? TryRun(string pipeName)
    {
        _edition.ThrowIfHeld(HeldBackFeatureIds.AdministratorApproval);
        return _inner.TryRun(pipeName);
    }
}
