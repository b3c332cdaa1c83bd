namespace Peldedex.Service.Supervisor;

using System.Diagnostics.CodeAnalysis;

internal enum UntrackedGameProcessState { NoTrustedProcess, TrustedProcessFound, InspectionFailed }
[ExcludeFromCodeCoverage(Justification = "Thin live process snapshot adapter; trusted/none/failure decision table is covered")]
internal interface IUntrackedGameProcessQuery
{
    /// <summary>
    /// Only processes whose executable passes isTrustedExecutable count as TrustedProcessFound.
    /// </summary>
    UntrackedGameProcessState GetState(IReadOnlyList<string> processNames, Func<string, bool> isTrustedExecutable);
}
