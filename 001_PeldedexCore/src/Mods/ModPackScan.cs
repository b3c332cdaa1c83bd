/*
 * Immutable result of scanning a mod pack, holding pack metadata, candidate mods and configs, and
 * ignored entries, all set at initialization.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;

namespace Peldedex.Core.Mods;

public sealed record ModPackScan
{
    public bool IsModrinthPack { get; init; }
    public string Name { get; init; }
    public string VersionText { get; init; }
    public string GameVersion { get; init; }
    public string Loader { get; init; }
    public string LoaderVersion { get; init; }
    /// <summary>
    /// Collections default to empty, never null, when left unset; the string properties have no
    /// default and stay null.
    /// </summary>
    public IReadOnlyList<ModPackModCandidate> Mods { get; init; } = [];
    public IReadOnlyList<ModPackConfigCandidate> Configs { get; init; } = [];
    public IReadOnlyList<string> IgnoredExamples { get; init; } = [];
    public int IgnoredCount { get; init; }
    public string StartScript { get; init; }
}
