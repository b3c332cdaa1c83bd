using System.Security.Cryptography;
using System.Text;

namespace Peldedex.Waker;

/// <summary>
/// The one saved pairing string, in pairing.dat in the given folder, protected for the current
/// Windows user: another account on this PC cannot read the key it holds.
/// </summary>
public sealed class PairingStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Peldedex.Waker.Pairing");
    private readonly string folder;

    public PairingStore(string folder) => this.folder = folder;

    private string FilePath => Path.Combine(folder, "pairing.dat");

    /// <summary>The saved string, or null when there is none or it cannot be read back.</summary>
    public string? Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Saves the string; throws IOException, UnauthorizedAccessException or CryptographicException.</summary>
    public void Save(string pairing)
    {
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(pairing), Entropy, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(folder);
        var temporary = FilePath + ".tmp";
        File.WriteAllBytes(temporary, protectedBytes);
        File.Move(temporary, FilePath, overwrite: true);
    }

    public void Delete()
    {
        try
        {
            File.Delete(FilePath);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }
}
