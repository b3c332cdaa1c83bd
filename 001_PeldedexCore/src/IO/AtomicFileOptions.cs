using System.IO;
using System.Text.Json;

namespace Peldedex.Core.IO;

/// <summary>
/// Options accepted by the atomic writers.
/// Every member is a plain value: two option sets with equal members write
/// identically, so a caller may share or store one freely.
/// </summary>
public sealed record AtomicFileOptions
{
    /// <summary>No option beyond replacing the target wholesale.</summary>
    public static AtomicFileOptions Default { get; } = new();

    /// <summary>
    /// Refuse reparse points from this root down to and including the target.
    /// A target outside this root is refused as well.
    /// A refusal throws <see cref="AtomicFileReparsePointException"/> before the
    /// replacement copy is created, and the check runs again before publishing.
    /// <para>
    /// <c>null</c> skips the inspection entirely: no directory is read and nothing is
    /// refused.
    /// </para>
    /// </summary>
    public string? ReparsePointRoot { get; init; }

    /// <summary>
    /// Refuse to replace an existing file: the write throws
    /// <see cref="IOException"/> when the target already exists.
    /// </summary>
    public bool RequireNewTarget { get; init; }

    /// <summary>
    /// A file to keep the previous version in when replacing an existing target.
    /// Ignored when <see cref="RequireNewTarget"/> is set.
    /// A target that is not there yet publishes with a plain move.
    /// </summary>
    public bool FlushAfterPublishPlaceholder => false;
}
