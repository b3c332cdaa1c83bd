using System.Security.Cryptography;
using System.Text;
using Peldedex.Service.ConsoleOwner;

namespace Peldedex.Service.ConsoleOwnerGame;

internal sealed partial class ConsoleOwnerGameSessionStore
{
    /// <summary>
    /// Parses captured receipt bytes, requires them to be a valid receipt of this binding, opens
    /// its DPAPI-protected session key and requires the receipt's MAC under that key. The caller
    /// owns the returned key and disposes it.
    /// </summary>
    private Opened AuthenticateCapturedReceipt(ConsoleOwnerBinding binding, byte[] captured)
    {
        Local(binding);
        ArgumentNullException.ThrowIfNull(captured);
        var receipt = ConsoleOwnerJson.Read<ConsoleOwnerGameReceipt>(captured, 64 * 1024);
        ConsoleOwnerGameContract.Validate(receipt);
        if (receipt.Binding != binding)
            throw new InvalidDataException("Game journal binding differs.");
        var key = ProtectedData.Unprotect(Convert.FromBase64String(receipt.ProtectedSessionKey),
            Entropy(binding, "key"), DataProtectionScope.CurrentUser);
        try
        {
            if (key.Length != 32 || !CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(Sign(receipt, key).Mac), Encoding.ASCII.GetBytes(receipt.Mac)))
                throw new InvalidDataException("Game journal authentication failed.");
            return new Opened(receipt, key);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(key);
            throw;
        }
    }
}
