/*
 * Enums for handling a missing path part and for what a path check found; Skip and Plain are the
 * defaults.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Peldedex.Core.IO;

public enum MissingPathComponent
{
    Skip,

    Throw,

    Refuse,

    Report,
}

public enum PathCheck
{
    Plain,

    OutsideRoot,

    ReparsePoint,

    MissingLeaf,

    Changed,
}
