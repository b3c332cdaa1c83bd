using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Mods;

public sealed record ModSetDocument
{
    /// <summary>
    /// Raise this when the stored shape changes. New documents take this value by default.
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// A stored document that lacks this field also reads as the current version, because the
    /// initializer stays in place when the JSON omits it.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public long Generation { get; init; }
    public IReadOnlyList<ModSetEntry> Mods { get; init; } = Array.Empty<ModSetEntry>();
    /// <summary>The selected copied state after restart; null only for a saved document with no owned staged selection.</summary>
    public IReadOnlyList<ModSetEntry>? Staged { get; init; }
    /// <summary>The archive set whose extracted contents are currently active in the runtime mods folder.</summary>
    public IReadOnlyList<ModPackRecord> Packs { get; init; } = Array.Empty<ModPackRecord>();
    /// <summary>The archive set whose extracted contents are selected after the next boundary.</summary>
    public IReadOnlyList<ModPackRecord>? StagedPacks { get; init; }
    /// <summary>Operator-approved unchecked full-change ids and hash-pinned user values.</summary>
    public IReadOnlyDictionary<string, ModConfigChoice> ConfigChoices { get; init; } = new Dictionary<string, ModConfigChoice>();
    public ModPendingApply? PendingApply { get; init; }
    /// <summary>
    /// Left out of written JSON when null, so documents with no unchecked change carry no key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UncheckedChangeId { get; init; }
}
