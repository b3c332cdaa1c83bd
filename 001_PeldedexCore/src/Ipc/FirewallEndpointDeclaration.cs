/*
 * Pairs a requirement's protocol and port range with whether its firewall rule is present.
 */
using Peldedex.Core.Configuration;

namespace Peldedex.Core.Ipc;

public sealed record FirewallEndpointDeclaration(
    string RequirementId,
    NetworkProtocol Protocol,
    int StartPort,
    int EndPort,
    bool RulePresent);
