using System.Security.Principal;
using Peldedex.Service.Hosting;

namespace Peldedex.Service.ConsoleOwner;

/// <summary>
/// Shared rules of the console-owner command modes: the status pipe's name, the account a binding
/// may run under and the first peer an owner accepts.
/// </summary>
internal static class ConsoleOwnerCommand
{
    /// <summary>
    /// The name uses the first 32 characters of the binding hash plus the session id as 32 hex
    /// digits without hyphens.
    /// </summary>
    internal static string PipeName(ConsoleOwnerBinding binding)
    {
        var hash = ConsoleOwnerJson.BindingHash(binding)[..32];
        return "Peldedex.ConsoleOwner." + hash + "." + binding.SessionId.ToString("N");
    }

    /// <summary>
    /// The running account must be the binding's own account in the binding's Windows session, and
    /// not one of the built-in service accounts.
    /// </summary>
    internal static void RequireOrdinaryUser(ConsoleOwnerBinding binding)
    {
        ConsoleOwnerJson.Validate(binding);
        using var identity = WindowsIdentity.GetCurrent();
        var sid = identity.User ?? throw new UnauthorizedAccessException("Console-owner Windows identity unavailable.");
        if (sid.IsWellKnown(WellKnownSidType.LocalSystemSid) ||
            sid.IsWellKnown(WellKnownSidType.LocalServiceSid) ||
            sid.IsWellKnown(WellKnownSidType.NetworkServiceSid))
            throw new UnauthorizedAccessException("Console owners run only under an ordinary user account.");
        if (!string.Equals(sid.Value, binding.UserSid, StringComparison.Ordinal))
            throw new UnauthorizedAccessException("Console-owner binding belongs to another account.");
        if (new WindowsKernelProcessIdentityReader().GetCurrentSessionId() != binding.WindowsSession)
            throw new UnauthorizedAccessException("Console-owner binding belongs to another Windows session.");
    }

    /// <summary>
    /// Until a control peer is bound, only the exact process that started the owner may say hello.
    /// Once one is bound, the durable peer rules decide.
    /// </summary>
    internal static void RequireInitialPeer(
        ConsoleOwnerProcessIdentity peer,
        ConsoleOwnerProcessIdentity expectedInitialPeer,
        bool controlPeerBound)
    {
        if (!controlPeerBound && peer != expectedInitialPeer)
            throw new UnauthorizedAccessException("Console-owner hello is not from its initial peer.");
    }
}
