/*
 * Exercises the pipe IPC layer: PipeJsonProtocol frames each request or response as a 4-byte
 * little-endian length followed by a JSON body, and PipeContractValidator checks each operation's
 * payload. The round-trip test writes a request and then a response to one stream and reads them
 * back in the same order. That only works if each frame's length prefix ends exactly where the
 * next frame begins. The refusal tests cover bad frames on read, bad envelopes on write, and a
 * table of per-operation payload rules, and every refusal surfaces as InvalidDataException.
 */
using System.Buffers.Binary;
using System.Text.Json;
using Peldedex.Core.Ipc;
using Peldedex.Core.Mods;
using Peldedex.Core.Notifications;
using Peldedex.Core.RemotePortal;

namespace Peldedex.Tests.Core;

public class PipeProtocolTests
{
    [Fact]
    public async Task RequestAndResponseRoundTripThroughTheFrame()
    {
        var profileId = Guid.NewGuid();
        var request = PipeRequest.Create(PipeOperation.GetServerStatus, new ServerIdPayload(profileId));
        using var stream = new MemoryStream();
        await PipeJsonProtocol.WriteRequestAsync(stream, request);
        // The first four bytes hold the body length, so they must equal the total bytes written
        // minus the prefix itself. GetBuffer exposes the stream's backing array from offset 0
        // whatever the current Position.
        Assert.Equal(stream.Length - 4, BinaryPrimitives.ReadInt32LittleEndian(stream.GetBuffer()));
        await PipeJsonProtocol.WriteResponseAsync(stream, PipeResponse.Succeeded(request.RequestId, new ServerIdPayload(profileId)));

        // Rewind so reading starts at the first frame; the request must be read before the
        // response because that is the order they were written.
        stream.Position = 0;
        var read = await PipeJsonProtocol.ReadRequestAsync(stream);
        var response = await PipeJsonProtocol.ReadResponseAsync(stream);

        Assert.Equal((request.RequestId, PipeOperation.GetServerStatus, profileId), (read.RequestId, read.Operation, read.GetRequiredPayload<ServerIdPayload>().ProfileId));
        Assert.True(response.Success);
        // Result stays an untyped JSON element until the caller deserializes it, here with the web
        // serializer defaults.
        Assert.Equal(profileId, response.Result!.Value.Deserialize<ServerIdPayload>(JsonSerializerOptions.Web)!.ProfileId);
    }

    [Fact]
    public async Task BadFramesAreRefused()
    {
        // The prefix bytes 00 00 00 80, read little-endian, set the sign bit and give a negative
        // length, which is refused before any body is read.
        using var negative = new MemoryStream([0, 0, 0, 0x80, (byte)'{']);
        await Assert.ThrowsAsync<InvalidDataException>(() => PipeJsonProtocol.ReadRequestAsync(negative));
        // A length of 3 covers exactly "{x}", so the frame is complete but its body is not valid
        // JSON; a parse failure must also surface as InvalidDataException.
        using var notJson = new MemoryStream([3, 0, 0, 0, (byte)'{', (byte)'x', (byte)'}']);
        await Assert.ThrowsAsync<InvalidDataException>(() => PipeJsonProtocol.ReadRequestAsync(notJson));
        using var written = new MemoryStream();
        // A request whose id is the empty Guid is refused on write.
        await Assert.ThrowsAsync<InvalidDataException>(() => PipeJsonProtocol.WriteRequestAsync(written,
            PipeRequest.Create(PipeOperation.GetServerStatus, new ServerIdPayload(Guid.NewGuid()), Guid.Empty)));
        // A response marked as failed that carries only an id is refused on write.
        await Assert.ThrowsAsync<InvalidDataException>(() => PipeJsonProtocol.WriteResponseAsync(written,
            new PipeResponse { RequestId = Guid.NewGuid(), Success = false }));
        // Neither refused write left any bytes on the stream, so checking happens before anything
        // is framed and written.
        Assert.Equal(0, written.Length);
    }

    /// <summary>
    /// Each row breaks one rule: an unknown operation, a missing payload, an empty profile id, a
    /// rollback point not in the compact form accepted below, plain http for an enabled portal, a
    /// message of spaces and question marks, an Add with no mod id, and a Move with index 201.
    /// </summary>
    public static TheoryData<PipeRequest> RefusedRequests => new()
    {
        PipeRequest.Create(PipeOperation.Unknown),
        PipeRequest.Create(PipeOperation.GetServerStatus),
        PipeRequest.Create(PipeOperation.GetServerStatus, new ServerIdPayload(Guid.Empty)),
        PipeRequest.Create(PipeOperation.RollBackWorld, new RollBackWorldPayload(Guid.NewGuid(), "2024-01-02 03:04")),
        PipeRequest.Create(PipeOperation.SaveRemotePortalConfiguration, new SaveRemotePortalConfigurationPayload(
            new RemotePortalConfiguration { Enabled = true, PortalUrl = "http://portal.example", SiteId = "site" })),
        PipeRequest.Create(PipeOperation.SendPlayerMessage, new SendPlayerMessagePayload(Guid.NewGuid(), " ??? ")),
        PipeRequest.Create(PipeOperation.StageServerModChange, new StageServerModChangePayload(Guid.NewGuid(), ServerModStageAction.Add, null!)),
        PipeRequest.Create(PipeOperation.StageServerModChange, new StageServerModChangePayload(Guid.NewGuid(), ServerModStageAction.Move, null!, Index: 201)),
    };

    [Theory]
    [MemberData(nameof(RefusedRequests))]
    public void ValidatorRefusesWithInvalidData(PipeRequest request)
        => Assert.Throws<InvalidDataException>(() => PipeContractValidator.Validate(request));

    /// <summary>
    /// These are the accepted counterparts: a rollback point in compact timestamp form, ordinary
    /// message text, an Add that names a mod, an UpdateAll that needs no mod id, and an https
    /// portal address.
    /// </summary>
    [Fact]
    public void ValidatorAcceptsWellFormedRequests()
    {
        PipeContractValidator.Validate(PipeRequest.Create(PipeOperation.RollBackWorld, new RollBackWorldPayload(Guid.NewGuid(), "20240102T030405Z")));
        PipeContractValidator.Validate(PipeRequest.Create(PipeOperation.SendPlayerMessage, new SendPlayerMessagePayload(Guid.NewGuid(), "Restart in 5 minutes!")));
        PipeContractValidator.Validate(PipeRequest.Create(PipeOperation.StageServerModChange, new StageServerModChangePayload(Guid.NewGuid(), ServerModStageAction.Add, "sodium")));
        PipeContractValidator.Validate(PipeRequest.Create(PipeOperation.StageServerModChange, new StageServerModChangePayload(Guid.NewGuid(), ServerModStageAction.UpdateAll, null!)));
        PipeContractValidator.Validate(PipeRequest.Create(PipeOperation.SaveRemotePortalConfiguration, new SaveRemotePortalConfigurationPayload(
            new RemotePortalConfiguration { Enabled = true, PortalUrl = "https://portal.example", SiteId = "site" })));
    }
}
