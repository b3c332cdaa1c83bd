/*
 * Encrypts and decrypts bytes for a profile with Windows DPAPI in current-user scope, using
 * per-profile entropy.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Peldedex.Service;

internal sealed record StarRuptureSettingsDocument(
    string Path,
    bool OriginalExists,
    byte[]? Original,
    byte[] Output);

internal sealed class WindowsStarRuptureSettingsStateProtector : IStarRuptureSettingsStateProtector
{
    /// <summary>
    /// The entropy is a SHA-256 hash of a fixed label plus the profile id, so bytes protected for
    /// one profile fail to unprotect under another.
    /// </summary>
    private static byte[] Entropy(Guid id) =>
        SHA256.HashData(Encoding.UTF8.GetBytes($"Peldedex.StarRupture.NativeSettings.v1\n{id:D}"));

    public byte[] Protect(Guid profileId, byte[] clear) =>
        ProtectedData.Protect(clear, Entropy(profileId), DataProtectionScope.CurrentUser);

    public byte[] Unprotect(Guid profileId, byte[] protectedBytes) =>
        ProtectedData.Unprotect(protectedBytes, Entropy(profileId), DataProtectionScope.CurrentUser);
}
