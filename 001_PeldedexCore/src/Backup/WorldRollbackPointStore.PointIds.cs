using System.Globalization;

namespace Peldedex.Core.Backup;

/// <summary>
/// The point ID rules of <see cref="WorldRollbackPointStore"/>, which the pipe checks a rollback
/// request against.
/// </summary>
public sealed partial class WorldRollbackPointStore
{
    // The UTC creation time is the point ID: filesystem-safe and already sorted.
    private const string PointIdFormat = "yyyyMMdd'T'HHmmss'Z'";

    /// <summary>
    /// The format is 8 date digits, 'T', 6 time digits and 'Z', 16 characters, so any other width
    /// is refused before parsing.
    /// </summary>
    public static bool IsPointId(string? value) =>
        value is not null &&
        value.Length == 16 &&
        DateTime.TryParseExact(
            value,
            PointIdFormat,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out _);
}
