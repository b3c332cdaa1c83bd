using System.Globalization;

namespace Peldedex.Core.ManagedPorts;

/// <summary>
/// One router version Peldedex is known to work with, paired with the date
/// that build was released.
/// </summary>
public sealed record RouterTestedVersion(string Version, DateOnly Date)
{
    /// <summary>
    /// "1.2 (2025-10-24)".
    /// </summary>
    public string Describe() =>
        $"{Version} ({Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)})";
}
