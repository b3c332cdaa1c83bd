/*
 * Names five message kinds, from hello and challenge to a final service acknowledgement.
 */
namespace Peldedex.Service;

internal enum ConsoleOwnerGameMessageKind {
    Hello = 0,
    Challenge = 1,
    Request = 2,
    Status = 3,
    FinalServiceAck = 4,
}
