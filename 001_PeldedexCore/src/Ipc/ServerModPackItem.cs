using Peldedex.Core.Mods;
namespace Peldedex.Core.Ipc;

/// <summary>
///     Profile pack metadata plus the update/source metadata that can be surfaced.
/// </summary>
public sealed record ServerModPackItem(
    string Id,
    ModPackOrigin Origin,
    string Title,
    string VersionNumber,
    int ModCount,
    int ConfigFileCount,
    string ProjectUrl,
    string UpdateVersionNumber,
    IReadOnlyList<string> IgnoredExamples,
    int IgnoredCount,
    string? ProjectId = null);
