/*
 * Plain records describing router DHCP leases, DHCP servers and interface addresses; server,
 * status, comment and interface fields may be null.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

internal sealed record MikroTikDhcpLease(
    string Id,
    string Address,
    string MacAddress,
    string? Server,
    bool Dynamic,
    bool Disabled,
    string? Status,
    string? Comment);

internal sealed record MikroTikDhcpServer(
    string Name,
    string? Interface);

internal sealed record MikroTikInterfaceAddress(
    string Address,
    string? Interface);
