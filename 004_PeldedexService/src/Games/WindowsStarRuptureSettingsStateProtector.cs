/*
 * Encrypts and decrypts a profile's settings state with Windows DPAPI for the current user,
 * binding each blob to its profile id.
 */
using System.Security.Cryptography;
using System.Text;

namespace Peldedex.Service.Games;

internal sealed class WindowsStarRuptureSettingsStateProtector
    : IStarRuptureSettingsStateProtector
{
    /// <summary>
    /// Hashing a fixed label with the profile id means a blob protected for one profile fails to
    /// unprotect under another.
    /// </summary>
    private static byte[] Entropy(Guid id)
        => SHA256.HashData(Encoding.UTF8.GetBytes(
            $"Peldedex.StarRupture.NativeSettings.v1\n{id:D}"));

    public byte[] Protect(Guid profileId, byte[] clear)
        => ProtectedData.Protect(clear, Entropy(profileId), DataProtectionScope.CurrentUser);

    public byte[] Unprotect(Guid profileId, byte[] protectedBytes)
        => ProtectedData.Unprotect(protectedBytes, Entropy(profileId), DataProtectionScope.CurrentUser);
}
