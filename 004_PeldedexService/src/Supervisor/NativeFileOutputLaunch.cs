/*
 * Result of a launch whose output and error streams go to files; each file is identified by volume
 * serial, file index and creation time.
 */
using System.Diagnostics;

namespace Peldedex.Service.Supervisor;

internal readonly record struct NativeFileOutputIdentity(
    uint VolumeSerialNumber,
    uint FileIndexHigh,
    uint FileIndexLow,
    uint CreationTimeHigh,
    uint CreationTimeLow);

internal sealed record NativeFileOutputLaunchResult(
    Process Process,
    NativeFileOutputIdentity OutputIdentity,
    NativeFileOutputIdentity ErrorIdentity)
{
    /// <summary>
    /// Input is set through an initializer, not the positional parameters.
    /// </summary>
    internal FileStream Input { get; init; }
}
