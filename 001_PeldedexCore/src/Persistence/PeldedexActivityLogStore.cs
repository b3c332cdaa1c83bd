using System.IO;
using System.Runtime.ConstrainedExecution;
using System.Text.Json;
using Peldedex.Core.Paths;

namespace Peldedex.Core.Persistence
{
    /// <summary>
    /// Derives from IOException so callers catching general I/O failures also catch unsafe ledger
    /// paths.
    /// </summary>
    internal sealed class PeldedexActivityUnsafeLedgerPathException : IOException
    {
        public PeldedexActivityUnsafeLedgerPathException(string message)
            : base(message)
        {
        }
    }

    /// <summary>Describes the recovery of activity entries that were left running by an unclean Core shutdown.</summary>
    /// <param name="InterruptedActivityCount">The number of running entries transitioned to Interrupted.</param>
    /// <param name="InvalidLedgerQuarantined">Whether an unreadable replacement generation was retired.</param>
    public sealed record PeldedexActivityStartupRecoveryResult(
        int InterruptedActivityCount,
        bool InvalidLedgerQuarantined)
    {
        /// <summary>What the owner should know was lost, or null when nothing was.</summary>
        public string? DataLossWarning => InvalidLedgerQuarantined
            ? "The Peldedex activity history could not be read and was set aside; earlier entries are not shown."
            : null;
    }
}
