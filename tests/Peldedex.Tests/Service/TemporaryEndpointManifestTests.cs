/*
 * Checks the request the service sends to the firewall broker for temporary endpoints. Its first
 * byte is the OpenTemporaryEndpoints command and the rest is a manifest that the helper must read
 * back unchanged. Shape validation must refuse a manifest that repeats a profile, protocol and
 * port combination, or one whose nonce is not hex.
 */
using Peldedex.Core.Configuration;
using Peldedex.Service;
using Peldedex.Service.Firewall;

namespace Peldedex.Tests.Service;

public sealed class TemporaryEndpointManifestTests
{
    /// <summary>
    /// 64 hex characters, a shape that validation accepts.
    /// </summary>
    private static readonly string Nonce = new('a', 64);

    [Fact]
    public async Task TheBrokerReadsBackTheManifestTheServiceSends()
    {
        var manifest = new TemporaryEndpointLeaseManifest(Guid.NewGuid(), 30,
            [new TemporaryEndpointChallenge(Guid.NewGuid(), NetworkProtocol.Udp, 27015, Nonce, new string('b', 64))]);
        byte[] request = FirewallBrokerProtocol.BuildTemporaryEndpointOpenRequest(manifest);

        Assert.Equal(FirewallBrokerProtocol.OpenTemporaryEndpoints, request[0]);
        // The stream starts after byte 0, because ReadManifestAsync reads only the manifest that
        // follows the command byte.
        var read = await TemporaryEndpointHelperCommand.ReadManifestAsync(new MemoryStream(request, 1, request.Length - 1), CancellationToken.None);
        TemporaryEndpointHelperCommand.ValidateManifestShape(read);
        Assert.Equal(manifest.LeaseId, read.LeaseId);
        Assert.Equal(manifest.Challenges[0], read.Challenges[0]);
    }

    [Fact]
    public void ARepeatedEndpointOrAMalformedNonceIsRefused()
    {
        var profile = Guid.NewGuid();
        // Two challenges with the same profile, TCP and port 8080 make the manifest invalid, even
        // though their nonces are well formed.
        Assert.Throws<InvalidDataException>(() => TemporaryEndpointHelperCommand.ValidateManifestShape(new(Guid.NewGuid(), 30,
            [new(profile, NetworkProtocol.Tcp, 8080, Nonce), new(profile, NetworkProtocol.Tcp, 8080, Nonce)])));
        Assert.Throws<InvalidDataException>(() => TemporaryEndpointHelperCommand.ValidateManifestShape(new(Guid.NewGuid(), 30,
            [new(profile, NetworkProtocol.Tcp, 8080, "not-hex")])));
    }
}
