using Xunit;
using Zallato.Protocol;

namespace Zallato.Tests;

public class ProtocolTests
{
    private static async Task<byte[]> WriteAsync(TunnelPacket packet)
    {
        using MemoryStream ms = new();

        await packet.WriteAsync(ms);

        return ms.ToArray();
    }

    [Theory]
    [InlineData(new byte[] { 1, 2, 3 })]
    [InlineData(new byte[0])]
    public async Task Packet_RoundTripsTypeIdsAndPayload(byte[] payload)
    {
        byte[] data = await WriteAsync(ProtocolExtensions.Create(MessageType.Data, 513, 70000, payload));

        TunnelPacket? packet = await TunnelPacket.ReadAsync(new MemoryStream(data));

        Assert.NotNull(packet);
        Assert.Equal((MessageType.Data, (ushort)513, 70000), (packet.Type, packet.TunnelId, packet.ConnectionId));
        Assert.Equal(payload, packet.Payload);
    }

    [Theory]
    [InlineData(5)]
    [InlineData(12)]
    public async Task Packet_CutStreamReadsAsNull(int length)
    {
        byte[] data = await WriteAsync(ProtocolExtensions.Create(MessageType.Data, 1, 1, [1, 2, 3]));

        Assert.Null(await TunnelPacket.ReadAsync(new MemoryStream(data[..length])));
    }

    [Fact]
    public void Definitions_RoundTripAndCutBufferThrows()
    {
        List<TunnelDefinition> tunnels =
        [
            new() { TunnelId = 1, PublicPort = 9000, TargetHost = "localhost", TargetPort = 8000 },
            new() { TunnelId = 2, PublicPort = 9001, TargetHost = "città.example", TargetPort = 65535 }
        ];

        byte[] data = TunnelDefinitionSerializer.Serialize(tunnels);

        Assert.Equal(
            tunnels.Select(t => (t.TunnelId, t.PublicPort, t.TargetHost, t.TargetPort)),
            TunnelDefinitionSerializer.Deserialize(data).Select(t => (t.TunnelId, t.PublicPort, t.TargetHost, t.TargetPort))
        );
        Assert.Throws<EndOfStreamException>(() => TunnelDefinitionSerializer.Deserialize(data[..^1]));
    }
}
