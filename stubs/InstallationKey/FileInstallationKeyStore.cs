// Stand-in for the Windows key store (CNG) that holds this PC's installation key, and for the
// machine GUID Windows keeps in its registry; this machine (Linux) has neither. The key store makes
// a P-256 signing key under the slot name it is given and keeps it in a file readable by its owner
// only (<local application data>/InstallationKeys/<name>.key, here under ~/.local/share), as the
// software key store keeps a key of the current account; the machine identifier is the one this
// system keeps in /etc/machine-id. The key signs requests to the licence server; it is no licence,
// and the server decides. The start used here registers both in place of WindowsInstallationKeyStore
// and WindowsMachineIdentifier.
using System.Security.Cryptography;
using Peldedex.Core.Licensing;
using Peldedex.Service.Licensing;

namespace Peldedex.Stubs;

internal sealed class FileInstallationKeyStore : IInstallationKeyStore
{
    private const string SoftwareProvider = "software";

    public IInstallationKey Create(string name)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var path = KeyPath(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var file = new FileStream(path, new FileStreamOptions
               {
                   Mode = FileMode.CreateNew, Access = FileAccess.Write,
                   UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
               }))
            file.Write(key.ExportPkcs8PrivateKey());
        return new FileInstallationKey(key);
    }

    public IInstallationKey? Open(string name, string provider)
    {
        var path = KeyPath(name);
        if (provider != SoftwareProvider || !File.Exists(path))
            return null;
        var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(File.ReadAllBytes(path), out _);
        return new FileInstallationKey(key);
    }

    private static string KeyPath(string name) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InstallationKeys",
            Path.GetFileName(name) + ".key");

    private sealed class FileInstallationKey(ECDsa signer) : IInstallationKey
    {
        public string Provider => SoftwareProvider;

        public byte[] PublicKey { get; } = signer.ExportSubjectPublicKeyInfo();

        public byte[] Sign(ReadOnlySpan<byte> data) =>
            signer.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }
}

internal sealed class MachineIdFileIdentifier : IMachineIdentifier
{
    public string Read() => File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
}
