/*
 * Carry SteamCmd bootstrap data: staged progress messages with optional download byte counts, the
 * resulting executable path and whether it was just installed, and the verified signer.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Peldedex.Service;

internal sealed record SteamCmdBootstrapProgress(
    SteamCmdBootstrapStage Stage,
    string Message,
    long? BytesDownloaded = null,
    long? TotalBytes = null);

internal sealed record SteamCmdBootstrapResult(string ExecutablePath, bool InstalledNow);

internal sealed record SteamCmdExecutableVerification(string PublisherOrganization, string SignerThumbprint);
