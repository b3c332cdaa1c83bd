/*
 * Gathers licensing constants: a default service base URI shared with PeldedexCaProof, schema
 * number 2, a ticket identity string and a 24-hour clock tolerance.
 */
using System.Buffers.Text;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Licensing;

public static class LicenceService
{
    /// <summary>
    /// Defined as a const alias, so it always equals PeldedexCaProof.LicenceServiceBase.
    /// </summary>
    public const string DefaultBaseUri = PeldedexCaProof.LicenceServiceBase;
    public const int Schema = 2;
    public const string SteamTicketIdentity = "peldedex-licence";

    /// <summary>
    /// The tolerated clock skew.
    /// </summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(24);
}
