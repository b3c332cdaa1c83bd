/*
 * Immutable snapshot of one network interface, whose receive and send byte rates may be null.
 */
namespace Peldedex.Web;

internal sealed record WebNetworkInterface(
    string Name,
    string Description,
    string InterfaceType,
    string OperationalStatus,
    long SpeedBitsPerSecond,
    double? ReceiveBytesPerSecond,
    double? SendBytesPerSecond);
