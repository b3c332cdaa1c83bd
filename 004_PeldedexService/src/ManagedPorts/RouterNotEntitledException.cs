namespace Peldedex.Service.ManagedPorts;

/// <summary>This PC may not manage the router family: the refusal and the words that explain it.</summary>
internal sealed class RouterNotEntitledException(RouterEntitlement entitlement, string message)
    : InvalidOperationException(message)
{
    public RouterEntitlement Entitlement { get; } = entitlement;
}
