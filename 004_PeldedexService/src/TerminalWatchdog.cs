/*
 * Declares an untracked-process query that takes process names and a caller-supplied trust
 * predicate, a time-budgeted external crash recovery check, and three process states.
 */
using System.Runtime.InteropServices;
using Peldedex.Core.Configuration;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Packages;
using Peldedex.Service.Infrastructure;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service;

internal interface IUntrackedGameProcessQuery
{
    UntrackedGameProcessState GetState(IReadOnlyList<string> processNames, Func<string, bool> isTrustedExecutable);
}

internal interface ICrashRecoveryExternalCheck
{
    Task<string?> TryRunAsync(Guid profileId, TimeSpan budget, CancellationToken cancellationToken);
}

internal enum UntrackedGameProcessState
{
    None = 0,
    Running = 1,
    Unverified = 2,
}
