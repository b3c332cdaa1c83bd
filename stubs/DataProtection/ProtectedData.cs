// Stand-in for Windows data protection (DPAPI: ProtectedData in the package
// System.Security.Cryptography.ProtectedData), which throws PlatformNotSupportedException on this
// machine (Linux). Windows protects the bytes under a key of the user's account; here they are
// sealed with AES-GCM under a random 256-bit key kept in a file per scope (the one scope the
// callers use, CurrentUser: <local application data>/ProtectedData/CurrentUser.key, here under
// ~/.local/share), made on first use and readable by its owner only. The optional entropy is bound
// in as associated data, so a wrong entropy or altered bytes throw CryptographicException as DPAPI
// does. The Service's build takes it in place of the package when not built on Windows.
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser,
}

internal static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        using var aes = new AesGcm(Key(scope), TagSize);
        var sealedData = new byte[NonceSize + TagSize + userData.Length];
        var nonce = sealedData.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        aes.Encrypt(nonce, userData, sealedData.AsSpan(NonceSize + TagSize), sealedData.AsSpan(NonceSize, TagSize), optionalEntropy);
        return sealedData;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is invalid.");
        using var aes = new AesGcm(Key(scope), TagSize);
        var userData = new byte[encryptedData.Length - NonceSize - TagSize];
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), userData, optionalEntropy);
        return userData;
    }

    /// <summary>The scope's key, made on first use; a key another process made first is taken instead.</summary>
    private static byte[] Key(DataProtectionScope scope)
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ProtectedData", scope + ".key");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var file = new FileStream(temporary, new FileStreamOptions
                   {
                       Mode = FileMode.CreateNew, Access = FileAccess.Write,
                       UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                   }))
                file.Write(RandomNumberGenerator.GetBytes(32));
            try
            {
                File.Move(temporary, path, overwrite: false);
            }
            catch (IOException) when (File.Exists(path))
            {
                File.Delete(temporary);
            }
        }

        return File.ReadAllBytes(path);
    }
}
