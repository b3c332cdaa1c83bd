/*
 * Immutable value record of five unsigned integers, equal only when all five fields match.
 */
namespace Peldedex.Service;

internal readonly record struct NativeProbeFileIdentity(
    uint VolumeSerialNumber,
    uint FileIndexHigh,
    uint FileIndexLow,
    uint CreationTimeHigh,
    uint CreationTimeLow);
