/*
 * Pipe contract revision numbers and a fixed shutdown message.
 */
namespace Peldedex.Core.Ipc;

public static class PipeCompatibility
{
    public const int CurrentContractRevision = 20;
    /// <summary>
    /// The minimum and maximum both equal the current revision, so the supported range contains
    /// only revision 20.
    /// </summary>
    public const int MinimumSupportedClientRevision = 20;
    public const int MaximumSupportedClientRevision = 20;

    public const string TerminalAdmissionClosedMessage =
        "Peldedex.Service is shutting down and cannot begin another operation.";
}
