/*
 * Carries the Valheim values that TrustedValheimProfile reads from a checked profile.
 */
namespace Peldedex.Service;

internal sealed record ValheimEditableSettings(
    string ServerName,
    string WorldName,
    string Password,
    int Port,
    bool Crossplay);
