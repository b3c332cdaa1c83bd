using System.Runtime.Versioning;
using System.Security.Cryptography;
using Peldedex.Core.Licensing;

namespace Peldedex.Service.Licensing;

/// <summary>
/// The installation key in the Windows key store: a non-exportable P-256 signing key under a named
/// slot of the current Windows account. With the platform provider preferred, the key is made in
/// the PC's security chip when it has one, else in the software store.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsInstallationKeyStore : IInstallationKeyStore
{
    private const string PlatformProvider = "platform";
    private const string SoftwareProvider = "software";

    private readonly bool preferPlatformProvider;

    public WindowsInstallationKeyStore(bool preferPlatformProvider)
    {
        this.preferPlatformProvider = preferPlatformProvider;
    }

    public IInstallationKey Create(string name)
    {
        if (preferPlatformProvider)
        {
            try
            {
                return Create(name, PlatformProvider);
            }
            catch (CryptographicException)
            {
                // No usable security chip: the software store holds the key instead.
            }
        }

        return Create(name, SoftwareProvider);
    }

    public IInstallationKey? Open(string name, string provider)
    {
        if (ProviderFor(provider) is not { } cngProvider || !CngKey.Exists(name, cngProvider))
            return null;
        return new WindowsInstallationKey(CngKey.Open(name, cngProvider), provider);
    }

    private static WindowsInstallationKey Create(string name, string provider)
    {
        var key = CngKey.Create(CngAlgorithm.ECDsaP256, name, new CngKeyCreationParameters
        {
            Provider = ProviderFor(provider),
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Signing
        });
        return new WindowsInstallationKey(key, provider);
    }

    private static CngProvider? ProviderFor(string provider) => provider switch
    {
        PlatformProvider => new CngProvider("Microsoft Platform Crypto Provider"),
        SoftwareProvider => CngProvider.MicrosoftSoftwareKeyStorageProvider,
        _ => null
    };

    private sealed class WindowsInstallationKey : IInstallationKey
    {
        private readonly ECDsaCng signer;

        public WindowsInstallationKey(CngKey key, string provider)
        {
            signer = new ECDsaCng(key);
            Provider = provider;
            PublicKey = signer.ExportSubjectPublicKeyInfo();
        }

        public string Provider { get; }

        public byte[] PublicKey { get; }

        public byte[] Sign(ReadOnlySpan<byte> data) =>
            signer.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }
}
