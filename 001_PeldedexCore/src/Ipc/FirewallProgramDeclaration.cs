/*
 * Immutable positional record carrying a requirement's id, protocol, executable name and
 * rule-presence flag, compared by value.
 */
using Peldedex.Core.Configuration;

namespace Peldedex.Core.Ipc;

public sealed record FirewallProgramDeclaration(
    string RequirementId,
    NetworkProtocol Protocol,
    string ExecutableName,
    bool RulePresent
);
