namespace Peldedex.Service.Pipe;

using System.Collections.Frozen;
using System.Threading.Tasks;
using Peldedex.Core.Ipc;
using Peldedex.Service.Hosting;

/// <summary>
/// Covers what the old dispatch switch handled BEFORE its trace wrapper - authorization, shutdown
/// refusal, elevation - as well as the shared stamping and the handler itself.
/// </summary>
internal sealed record PipeOperationEntry(
    PipeOperation Operation,
    FrozenSet<PipeClientKind> AllowedClients,
    Func<PipeHandlerSet, PipeCall, Task<PipeResponse>> Handler)
{
    /// <summary>
    /// Required by the table whenever AllowedClients differs from PipeClients.All. Building the
    /// table fails without it.
    /// </summary>
    public string DeniedMessage { get; init; }

    public PipeAccessCheck AccessCheck { get; init; }

    public PipeSession Session { get; init; }

    /// <summary>
    /// Defaults to true, so an operation that skips the shutdown guard has to opt out explicitly.
    /// </summary>
    public bool UsesShutdownGuard { get; init; } = true;

    public bool MayElevate { get; init; }

    internal bool Allows(PipeClientKind clientKind)
    {
        return AllowedClients.Contains(clientKind);
    }
}
