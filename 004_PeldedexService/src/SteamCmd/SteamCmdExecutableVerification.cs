/*
 * Pairs a publisher organization name with a signer certificate thumbprint for SteamCMD.
 */
using System.Security.Cryptography;

namespace Peldedex.Service.SteamCmd;

internal sealed record SteamCmdExecutableVerification(
    string PublisherOrganization,
    string SignerThumbprint);
