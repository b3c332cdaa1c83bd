/*
 * Checks the signed frame format used between processes. Sign serialises a message under a kind
 * and a 32-byte key, and Verify returns the message only when the same kind and key are given.
 */
using Peldedex.Service.ConsoleOwner;

namespace Peldedex.Tests.Service.ConsoleOwner;

public sealed class ConsoleOwnerProtocolTests
{
    /// <summary>
    /// Any fixed 32 bytes serve as the key.
    /// </summary>
    private static readonly byte[] Key = Enumerable.Range(1, 32).Select(value => (byte)value).ToArray();

    private static readonly ConsoleOwnerHello Hello = new(1, Guid.NewGuid(), new string('a', 64), Guid.NewGuid(),
        new ConsoleOwnerProcessIdentity(4242, 133_000_000_000_000_000, 1, @"C:\Peldedex\App\Service\Peldedex.Service.exe"));

    [Fact]
    public void A_signed_frame_reads_back_only_under_its_own_kind_and_key()
    {
        byte[] frame = ConsoleOwnerProtocol.Sign(ConsoleOwnerMessageKind.Hello, Hello, Key);

        Assert.Equal(Hello, ConsoleOwnerProtocol.Verify<ConsoleOwnerHello>(ConsoleOwnerMessageKind.Hello, frame, Key));
        // The kind is bound into the frame, so reading a hello frame as a request fails.
        Assert.Throws<InvalidDataException>(() => ConsoleOwnerProtocol.Verify<ConsoleOwnerHello>(ConsoleOwnerMessageKind.Request, frame, Key));
        // The same bytes in reverse order must not verify.
        byte[] otherKey = [.. Key.Reverse()];
        Assert.Throws<InvalidDataException>(() => ConsoleOwnerProtocol.Verify<ConsoleOwnerHello>(ConsoleOwnerMessageKind.Hello, frame, otherKey));
    }

    [Fact]
    public void A_key_that_is_not_32_bytes_is_refused()
    {
        // A 16-byte key is refused already at signing.
        Assert.Throws<InvalidDataException>(() => ConsoleOwnerProtocol.Sign(ConsoleOwnerMessageKind.Hello, Hello, new byte[16]));
    }
}
