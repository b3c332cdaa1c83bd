/*
 * Enums for mod changes: when and how they apply, their outcomes and config merge choices, plus
 * pack origins, search order, side requirements, sources and dependency kinds.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Peldedex.Core.IO;

namespace Peldedex.Core.Mods;

public enum ModApplyStage
{
    Deploying,
    Started,
}

public enum ModApplyTiming
{
    Now,
    WhenEmpty,
}

public enum ModChangeKind
{
    Add,
    Remove,
    Update,
    Enable,
    Disable,
    Reorder,
}

/// <summary>
/// InProgress is 0, so an unset outcome reads as in progress.
/// </summary>
public enum ModChangeOutcome
{
    InProgress,
    Applied,
    RolledBack,
    Failed,
    Interrupted,
    NotChecked,
}

public enum ModConfigChoice
{
    KeepMine,
    TakeNew,
}

/// <summary>
/// Unlike ModConfigChoice, TakeNew is 0 and KeepMine is 1 here, so casting one enum to the other
/// swaps the two.
/// </summary>
public enum ModConfigMergeAction
{
    TakeNew,
    KeepMine,
    Remove,
    Conflict,
}

public enum ModPackOrigin
{
    ModrinthPack,
    UploadedServerPack,
}

public enum ModSearchSort
{
    Relevance,
    Popular,
    Trending,
    Updated,
}

public enum ModSideRequirement
{
    Unknown,
    Required,
    Optional,
    Unsupported,
}

public enum ModSourceKind
{
    Modrinth,
    SteamWorkshop,

    CurseForge,
}

public enum ModrinthDependencyKind
{
    Required,
    Optional,
    Incompatible,
    Embedded,
}
