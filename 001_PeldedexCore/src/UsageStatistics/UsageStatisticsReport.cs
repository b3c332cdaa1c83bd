using System.Text.Json;
using Peldedex.Core.Serialization;

namespace Peldedex.Core.UsageStatistics;

/// <summary>Which optional features this install has turned on, as the usage report counts them.</summary>
public sealed class UsageStatisticsFeatures
{
    public bool RemotePortal { get; set; }
    public bool ManagedPorts { get; set; }
    public bool Discord { get; set; }
    public bool OffsiteBackups { get; set; }
    public bool EmptySleep { get; set; }
    public bool HostSchedule { get; set; }
    public bool Wake { get; set; }
    public bool WeeklyDigest { get; set; }
    public bool DesktopGadgets { get; set; }
    public bool LocalWebPassword { get; set; }
    public bool Mods { get; set; }
}

/// <summary>One aggregate snapshot of the facts the usage report carries.</summary>
public sealed record UsageStatisticsFacts(
    Version PeldedexVersion,
    Version OsVersion,
    bool IsDemo,
    string UiLanguage,
    int ServerCount,
    IReadOnlyList<string> Games,
    UsageStatisticsFeatures Features,
    string RouterMethod,
    string? RouterDriverId);

/// <summary>The JSON bodies sent to the usage statistics server: the report and the forget request.</summary>
public static class UsageStatisticsReport
{
    private static readonly JsonSerializerOptions Indented = new(PeldedexJson.Options) { WriteIndented = true };

    /// <summary>The report for one install; indented for the panel's preview, compact to send.</summary>
    public static string Build(Guid installId, UsageStatisticsFacts facts, bool indented)
    {
        var report = new
        {
            installId = installId.ToString("D"),
            peldedexVersion = facts.PeldedexVersion.ToString(3),
            osVersion = facts.OsVersion.ToString(),
            edition = facts.IsDemo ? "demo" : "full",
            uiLanguage = facts.UiLanguage,
            serverCount = facts.ServerCount,
            games = facts.Games,
            features = facts.Features,
            routerMethod = facts.RouterMethod,
            routerDriverId = facts.RouterDriverId,
        };
        return JsonSerializer.Serialize(report, indented ? Indented : PeldedexJson.Options);
    }

    public static string BuildForget(Guid installId)
        => JsonSerializer.Serialize(new { installId = installId.ToString("D") }, PeldedexJson.Options);
}
