namespace Peldedex.Core.Mods;

/// <summary>
/// A change request the game's loader cannot honour - thrown from planning, before a single
/// byte of <c>mods/</c> is touched. The message is user-facing.
/// </summary>
public sealed class ModPlanningException : InvalidOperationException
{
    /// <summary>
    /// The message is user-facing, so word it for the requester.
    /// </summary>
    public ModPlanningException(string message)
        : base(message)
    {
    }
}
