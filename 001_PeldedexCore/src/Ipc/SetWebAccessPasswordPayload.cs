/*
 * Carries a new web access password; ToString returns only the type name, never the password.
 */
namespace Peldedex.Core.Ipc;

public sealed record SetWebAccessPasswordPayload(string Password)
{
    public override string ToString() => "SetWebAccessPasswordPayload";
}
