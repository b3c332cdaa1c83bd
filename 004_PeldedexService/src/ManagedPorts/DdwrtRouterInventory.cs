/*
 * Pairs the managed port rules with the empty rows listed beside them.
 */
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

internal sealed record DdwrtRouterInventory(
    IReadOnlyList<ManagedPortRule> Rules,
    IReadOnlyList<ManagedPortEmptyRow> EmptyRows);
