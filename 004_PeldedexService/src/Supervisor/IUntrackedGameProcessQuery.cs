/*
 * Checks processes with the given names against a caller predicate on executables. It reports that
 * no trusted process exists, that one was found, or that inspection failed.
 */
namespace Peldedex.Service.Supervisor;

using System.Diagnostics.CodeAnalysis;

internal enum UntrackedGameProcessState { NoTrustedProcess, TrustedProcessFound, InspectionFailed }
internal interface IUntrackedGameProcessQuery
{
    UntrackedGameProcessState GetState(IReadOnlyList<string> processNames, Func<string, bool> isTrustedExecutable);
}
