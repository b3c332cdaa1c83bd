/*
 * Holds two embedded ECDSA public keys and checks package signatures against them. The constructor
 * loads both keys up front, so construction throws if a resource is missing, a key is not 256-bit,
 * or a key's hash differs from its id constant. The id-less Verify tries the primary key first,
 * then the spare.
 */
using System.Security.Cryptography;
using Peldedex.Core.Packages;
namespace Peldedex.GameAdapterSdk;
internal sealed class OfficialPublicTrust : IGameAdapterPackageV2TrustList
{
    internal const string KeyId="3c39b112c20e44ed80bee98c07dde1906b17763f4359c1843449517895758adc";
    internal const string SpareKeyId="be140146c723c884b65db0115554e079d8e56933046b37903fad08d3526a3e51";
    private readonly (string Id,byte[] Key)[] keys;
    internal OfficialPublicTrust(){keys=[(KeyId,Load("OfficialPublicKey.pem",KeyId)),(SpareKeyId,Load("OfficialPublicKeySpare.pem",SpareKeyId))];}
    public string PublisherId=>"peldedex-official"; public string SigningKeyId=>KeyId;
    public IReadOnlyList<string> SigningKeyIds=>[KeyId,SpareKeyId];
    public bool Verify(ReadOnlySpan<byte> content,ReadOnlySpan<byte> signature)=>Verify(KeyId,content,signature)||Verify(SpareKeyId,content,signature);
    /// <summary>
    /// Only a listed key id can succeed. The stored key must re-import with every byte consumed,
    /// and the signature must be a DER-encoded ECDSA signature over the SHA-256 of the content. Any
    /// CryptographicException gives false.
    /// </summary>
    public bool Verify(string signingKeyId,ReadOnlySpan<byte> content,ReadOnlySpan<byte> signature)
    {foreach(var(keyId,key) in keys) if(keyId==signingKeyId) try{using var ecdsa=ECDsa.Create();ecdsa.ImportSubjectPublicKeyInfo(key,out int read);return read==key.Length&&ecdsa.VerifyData(content,signature,HashAlgorithmName.SHA256,DSASignatureFormat.Rfc3279DerSequence);}catch(CryptographicException){return false;} return false;}
    /// <summary>
    /// Returns the key as SubjectPublicKeyInfo bytes. Their lowercase hex SHA-256 must equal
    /// expectedKeyId, which ties each id constant to exactly one key.
    /// </summary>
    private static byte[] Load(string resourceName,string expectedKeyId){using var stream=typeof(OfficialPublicTrust).Assembly.GetManifestResourceStream(resourceName)??throw new InvalidOperationException();using var reader=new StreamReader(stream);using var ecdsa=ECDsa.Create();ecdsa.ImportFromPem(reader.ReadToEnd().AsSpan());var key=ecdsa.ExportSubjectPublicKeyInfo();if(ecdsa.KeySize!=256||Convert.ToHexStringLower(SHA256.HashData(key))!=expectedKeyId)throw new InvalidOperationException();return key;}
}
