/*
 * Reports the remote-start password state for one profile.
 */
namespace Peldedex.Core.RemotePortal;

public sealed record RemoteStartPasswordStatus(
    Guid ProfileId,
    bool Supported,
    bool HasStoredPassword,
    bool HasPassword,
    string Detail);
