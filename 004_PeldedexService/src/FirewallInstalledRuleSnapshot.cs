/*
 * Immutable record holding one rule's seven fields, compared by value across all of them.
 */
namespace Peldedex.Service;

internal sealed record FirewallInstalledRuleSnapshot(
    string Name,
    string ApplicationName,
    string Protocol,
    string LocalPorts,
    string Grouping,
    int Direction,
    int Action);
