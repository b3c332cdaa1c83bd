/*
 * Snapshot of the active Windows power plan and its AC and DC idle-sleep timeouts.
 */
namespace Peldedex.Core.Power;

public sealed record WindowsPowerPlanStatus(
    bool IsAvailable,
    Guid? ActivePlanId,
    string? ActivePlanName,
    uint? AcIdleSleepTimeoutSeconds,
    uint? DcIdleSleepTimeoutSeconds,
    bool ZeroTimeoutMeansNever,
    string SettingsUri,
    string? Detail)
{
    public const string PowerAndSleepSettingsUri = "ms-settings:powersleep";

    /// <summary>
    /// Builds a status with IsAvailable false and every plan field null, still carrying the Power
    /// &amp; sleep settings URI and the given detail.
    /// </summary>
    public static WindowsPowerPlanStatus Unavailable(string detail) => new(
        false,
        null,
        null,
        null,
        null,
        ZeroTimeoutMeansNever: true,
        PowerAndSleepSettingsUri,
        detail);
}
