/*
 * Declares a contract for a suspended child process, plus enums for writer observations,
 * stopped-seal stages and the seal's save state.
 */
using System.IO.Pipes;
using System.Threading.Channels;
using System.Text.Json;
using Peldedex.Core.Compliance;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Packages;
using Peldedex.Core.Security;
using Peldedex.Core.Updates;
using Peldedex.Service.Infrastructure;

namespace Peldedex.Service;

internal interface IConsoleOwnerSuspendedChild
{
    ConsoleOwnerGameChild RecordIdentity();
    void RecheckSuspendedIdentity();
    void ResumeOnce();
}

internal enum ConsoleOwnerSuspendedWriterObservation
{
    Retired = 0,
    DifferentExecutable = 1,
    ExactRetainedChild = 2,
}

internal enum ConsoleOwnerStoppedSealStage
{
    /// <summary>
    /// Reserved is zero, so an uninitialized seal stage reads as Reserved.
    /// </summary>
    Reserved = 0,
    Publishing = 1,
    Published = 2,
    Consuming = 3,
    Consumed = 4,
    Held = 5,
}

/// <summary>
/// Its single member is zero, so this enum's default value is SaveUnverified.
/// </summary>
internal enum ConsoleOwnerStoppedSealSaveState
{
    SaveUnverified = 0,
}
