namespace Peldedex.Core.IO;

/// <summary>
/// How <see cref="PathSafety.CheckUnderRoot"/> walks from a root down to a path: what a missing
/// component means, whether the root itself is inspected, and which ends must exist.
/// </summary>
public sealed record ReparseWalk(MissingPathComponent Missing)
{
    /// <summary>Missing components are passed over; only existing ones are inspected.</summary>
    public static ReparseWalk SkipMissing { get; } = new(MissingPathComponent.Skip);

    /// <summary>Every component must exist; a missing one reports <see cref="PathCheck.MissingLeaf"/>.</summary>
    public static ReparseWalk AllExisting { get; } = new(MissingPathComponent.Report);

    /// <summary>A missing component is refused like a link: <see cref="PathCheck.ReparsePoint"/>.</summary>
    public static ReparseWalk MissingRefused { get; } = new(MissingPathComponent.Refuse);

    /// <summary>The root must exist; below it missing components are passed over.</summary>
    public static ReparseWalk ExistingRoot { get; } = new(MissingPathComponent.Skip) { RequireRoot = true };

    /// <summary>The root and the path itself must exist; between them missing components are passed over.</summary>
    public static ReparseWalk ExistingRootAndLeaf { get; } =
        new(MissingPathComponent.Skip) { RequireRoot = true, RequireLeaf = true };

    /// <summary>Whether the root itself is inspected for a reparse point.</summary>
    public bool IncludeRoot { get; init; } = true;

    public bool RequireRoot { get; init; }

    public bool RequireLeaf { get; init; }
}
