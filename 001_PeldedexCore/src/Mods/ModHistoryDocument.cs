using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Mods;

/// <summary>
/// The rolling history of one server's mod changes - <c>mods/history.json</c>, newest first.
/// </summary>
public sealed record ModHistoryDocument
{
    /// <summary>
    /// Keep at most this many records, newest-first. It bounds the file's size.
    /// </summary>
    public const int MaximumRecords = 50;

    /// <summary>
    /// Ordered newest first, so the first entry is the latest action; empty for a server with no
    /// history.
    /// </summary>
    public IReadOnlyList<ModChangeRecord> Records { get; init; } = [];
}
