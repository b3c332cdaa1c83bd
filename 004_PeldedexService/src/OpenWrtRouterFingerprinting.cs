/*
 * Enumerates router fingerprint outcomes and the protocols a port redirect can cover.
 */
namespace Peldedex.Service;

internal enum RouterFingerprintOutcome
{
    Match,
    NoMatch,
    AuthenticationRequired,
    Unsupported,
}

internal enum OpenWrtRedirectProtocol
{
    Tcp,
    Udp,
    Both,
}
