/*
 * Router fingerprint result: match, no match, authentication required, or unsupported.
 */
namespace Peldedex.Service.ManagedPorts;

internal enum RouterFingerprintOutcome { Match, NoMatch, AuthenticationRequired, Unsupported }
