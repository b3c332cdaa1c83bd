namespace Peldedex.Service.Games;

internal sealed partial class IcarusSteamRegistrationStateStore
{
    /// <summary>
    /// Refuses a stored state of another schema or profile, a negative failure count, an unknown
    /// health, a broken process identity group or a timestamp that is not trusted UTC.
    /// </summary>
    private void Validate(IcarusSteamRegistrationWatchdogState state, Guid profileId)
    {
        if (state.SchemaVersion != IcarusSteamRegistrationWatchdogState.CurrentSchemaVersion
            || profileId == Guid.Empty
            || state.ProfileId != profileId
            || state.ConsecutiveFailures < 0
            || !Enum.IsDefined(state.Health)
            || state.Detail is null)
        {
            throw new InvalidDataException("The durable Icarus Steam-registration watchdog state is invalid.");
        }

        _ = ValidateIdentityGroup(
            state.CurrentProcessId,
            state.CurrentProcessStartedAtUtc,
            state.CurrentExecutablePath,
            state.CurrentPortableRootPath);
        _ = ValidateIdentityGroup(
            state.RestartAttemptProcessId,
            state.RestartAttemptProcessStartedAtUtc,
            state.RestartAttemptExecutablePath,
            state.RestartAttemptPortableRootPath);
        ValidateOptionalUtc(state.RestartAttemptedAtUtc);
        ValidateOptionalUtc(state.RecoveryCooldownUntilUtc);
        ValidateOptionalUtc(state.UpdatedAtUtc);
    }
}
