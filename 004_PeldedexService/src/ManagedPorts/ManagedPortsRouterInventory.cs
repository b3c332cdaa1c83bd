/*
 * Immutable pair holding router port rules and empty rows, returned together.
 */
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

internal sealed record ManagedPortsRouterInventory(
    IReadOnlyList<ManagedPortRule> Rules,
    IReadOnlyList<ManagedPortEmptyRow> EmptyRows);
