namespace Peldedex.Core.Ipc;

public sealed partial record ServerManagementDetailsResult
{
    public bool SupportsMods { get; init; }

    public bool SupportsWorldRollback { get; init; }

    public int MaximumInstances { get; init; } = 1;

    public bool SharesGameFiles { get; init; }

    public bool AllowsSharedGameFiles { get; init; }
}
