/*
 * Parses, canonicalizes and checks six-byte hardware addresses and IPv4 host addresses, then
 * combines both checks to accept or reject a reservation payload. Format turns bytes into the
 * uppercase, colon-separated form, and Normalize strips separators, requires twelve hex digits and
 * passes the result through Format. IsCanonical is true only for text already in that exact output
 * form.
 */
using System.Net;
using System.Net.Sockets;

namespace Peldedex.Core.ManagedPorts;

/// <summary>
/// Shared validation for the Windows network adapter that receives this
/// device's stable IPv4 reservation.
/// </summary>
public static class ManagedPortsHardwareAddress
{
    public static string? Format(ReadOnlySpan<byte> bytes)
    {
        // A length other than six bytes, or six zero bytes, yields null instead of a formatted
        // address.
        if (bytes.Length != 6)
        {
            return null;
        }

        var allZero = true;
        foreach (var value in bytes)
        {
            allZero &= value == 0;
        }

        if (allZero)
        {
            return null;
        }

        // For example, bytes 0a 1b 2c 3d 4e 5f become "0A:1B:2C:3D:4E:5F".
        return string.Join(
            ':',
            bytes.ToArray().Select(value => value.ToString(
                "X2",
                System.Globalization.CultureInfo.InvariantCulture)));
    }

    public static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Separators are removed wherever they appear, so "0a-1b:2c3d4e5f" also normalizes, and
        // lowercase digits come back uppercase.
        var hex = value.Trim().Replace(":", "", StringComparison.Ordinal)
            .Replace("-", "", StringComparison.Ordinal);
        if (hex.Length != 12 || !hex.All(char.IsAsciiHexDigit))
        {
            return null;
        }

        return Format(Convert.FromHexString(hex));
    }

    public static bool IsCanonical(string? value)
    {
        return value is not null && Normalize(value) == value;
    }

    public static bool IsLocallyAdministered(string? value)
    {
        var normalized = Normalize(value);
        // Bit 0b10 of the first octet is tested, so "02:00:00:00:00:01" returns true and
        // "00:00:00:00:00:01" returns false.
        return normalized is not null &&
            (Convert.ToByte(normalized[..2], 16) & 0b10) != 0;
    }

    public static bool IsHostIpv4(string? value)
    {
        // The round-trip comparison rejects text whose parsed address prints differently, such as
        // the short form "10.1".
        if (value is null || !IPAddress.TryParse(value, out var address) ||
            address.AddressFamily != AddressFamily.InterNetwork ||
            address.ToString() != value ||
            IPAddress.IsLoopback(address) ||
            address.Equals(IPAddress.Any) ||
            address.Equals(IPAddress.Broadcast))
        {
            return false;
        }

        var firstOctet = address.GetAddressBytes()[0];
        return firstOctet > 0 && firstOctet < 224;
    }

    public static void ValidatePayload(ManagedPortsHostReservationPayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        // The hardware address must already be canonical, so a lowercase address fails here even
        // though Normalize would accept it.
        if (!IsCanonical(payload.HardwareAddress) || !IsHostIpv4(payload.Ipv4))
        {
            throw new InvalidDataException(
                "Select this PC's reviewed adapter and address.");
        }
    }
}
