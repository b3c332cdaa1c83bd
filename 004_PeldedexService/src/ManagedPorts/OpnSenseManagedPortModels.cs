/*
 * Positional records that hold plain string data for each entry, with built-in value equality and
 * deconstruction.
 */
using System.Collections.Generic;

namespace Peldedex.Service.ManagedPorts;

internal sealed record OpnSenseDnsmasqRange(string Interface, string StartAddress);

/// <summary>
/// Equality compares the two lists by reference, so hosts whose lists have equal contents but are
/// separate instances are not equal.
/// </summary>
internal sealed record OpnSenseDnsmasqHost(
    string Uuid,
    string Host,
    IReadOnlyList<string> Addresses,
    IReadOnlyList<string> HardwareAddresses,
    string Description);

internal sealed record OpnSenseKeaSubnet(string Uuid, string Subnet);

internal sealed record OpnSenseKeaReservation(
    string Uuid,
    string Subnet,
    string Ipv4,
    string HardwareAddress,
    string Hostname,
    string Description);
