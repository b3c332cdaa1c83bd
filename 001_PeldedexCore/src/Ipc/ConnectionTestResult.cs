/*
 * Immutable records describing one profile's connection check: UDP listening state per port,
 * firewall rule flags, LAN readiness, and explanatory text.
 */
namespace Peldedex.Core.Ipc;

public sealed record UdpPortTestResult(int Port, bool IsListening);

public sealed record ConnectionTestResult(
    Guid ProfileId,
    bool ProcessIdentityValid,
    int GamePort,
    IReadOnlyList<UdpPortTestResult> Ports,
    bool FirewallRulePresent,
    bool WebFirewallRulePresent,
    bool ReadyForLan,
    string Summary,
    string RouterLimitation);
