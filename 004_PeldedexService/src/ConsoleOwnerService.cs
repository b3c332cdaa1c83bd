/*
 * Declares enums for the console-owner service: failure phases and categories for status checks,
 * metadata leaves, official drain stages, publication marker observations, operations, message
 * kinds, hold reasons and phases. Every member has an explicit value, so inserting or reordering
 * members leaves the existing numbers unchanged.
 */
using System.Collections.Immutable;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Channels;
using Peldedex.Core.Compliance;
using Peldedex.Core.IdleShutdown;
using Peldedex.Core.Memory;
using Peldedex.Core.Runtime;
using Peldedex.Core.Security;
using Peldedex.Core.Updates;
using Peldedex.Discord;
using Peldedex.Discord.NotificationMessages;
using Peldedex.Service.Infrastructure;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service;

internal enum ConsoleOwnerStatusFailurePhase
{
    /// <summary>
    /// None is zero, so a default-initialized failure phase reads as None.
    /// </summary>
    None = 0,
    RecheckBeforeLaunch = 1,
    StartOwner = 2,
    ObserveOwner = 3,
    WriteOwner = 4,
    WaitReadiness = 5,
    CreateStatusClient = 6,
    GetStatus = 7,
    ValidateStatus = 8,
    WaitExit = 9,
    ProveExit = 10,
    Drain = 11,
    WriteResult = 12,
}

internal enum ConsoleOwnerStatusFailureCategory
{
    /// <summary>
    /// Unknown is zero and is therefore the default category.
    /// </summary>
    Unknown = 0,
    InvalidData = 1,
    Io = 2,
    Unauthorized = 3,
    Arguments = 4,
    InvalidState = 5,
    Native = 6,
    Cryptography = 7,
    Canceled = 8,
    Timeout = 9,
}

internal enum ConsoleOwnerMetadataLeaf
{
    Seal = 0,
    Consumption = 1,
}

internal enum ConsoleOwnerOfficialDrainStage
{
    NotStarted = 0,
    Pending = 1,
    NormalEof = 2,
    Failed = 3,
}

internal enum ConsoleOwnerPublicationMarkerObservation
{
    Absent = 0,
    VerifiedZero = 1,
    SharingBusyUnverified = 2,
}

internal enum ConsoleOwnerOperation
{
    GetStatus = 0,
    RequestSaveAndExit = 1,
}

internal enum ConsoleOwnerMessageKind
{
    /// <summary>
    /// Hello is zero, so a default-initialized message kind reads as Hello.
    /// </summary>
    Hello = 0,
    Challenge = 1,
    Request = 2,
    Status = 3,
}

internal enum ConsoleOwnerHoldReason
{
    None = 0,
    CounterRegressed = 1,
}

internal enum ConsoleOwnerPhase
{
    StatusOnly = 0,
    Held = 1,
}
