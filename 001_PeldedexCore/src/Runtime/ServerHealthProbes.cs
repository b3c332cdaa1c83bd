namespace Peldedex.Core.Runtime;

/// <summary>
/// None is zero, so an unset provisioning kind requests no provisioning.
/// </summary>
public enum ServerProvisioningKind
{
    None,
    WindRoseFirstRun,
    /// <summary>
    /// Starts an installed, user-configured dedicated server if Peldedex does
    /// not already own a child process. This never implies first-run setup or
    /// update permission.
    /// </summary>
    ManagedServerStart,
    NotInstalled,
    SchemaV2Package
}

public enum ServerReadinessState
{
    /// <summary>
    /// No runtime owns this server.
    /// </summary>
    NotRunning,

    /// <summary>
    /// Peldedex owns the process, but the adapter has not proved joinability.
    /// </summary>
    Unconfirmed,

    /// <summary>
    /// Ready is the only state past Unconfirmed and carries the joinability proof that Unconfirmed
    /// lacks.
    /// </summary>
    Ready
}
