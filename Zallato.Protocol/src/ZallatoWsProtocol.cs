/*
 * Frames tunnel traffic on a byte stream. Each TunnelPacket is an 11-byte big-endian header (type,
 * tunnel id, connection id, payload length) followed by the payload. TunnelDefinitionSerializer
 * packs a list of tunnel definitions into a byte array and unpacks it in the same field order.
 * Packet readers return null when the stream ends early, while the serializer throws
 * EndOfStreamException.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Zallato.Protocol;

public static class ProtocolExtensions
{
    /// <summary>
    /// Turns a null payload into an empty array, so Payload is never null and WriteAsync can read
    /// its Length.
    /// </summary>
    public static TunnelPacket Create(MessageType type,
        ushort tunnelId = 0,
        int connectionId = 0,
        byte[]? payload = null)
    {
        return new TunnelPacket
        {
            Type = type,
            TunnelId = tunnelId,
            ConnectionId = connectionId,
            Payload = payload ?? []
        };
    }
}

public sealed class TunnelDefinition
{
    public ushort TunnelId { get; set; }
    public ushort PublicPort { get; set; }
    public string TargetHost { get; set; } = "127.0.0.1";
    public ushort TargetPort { get; set; }
}

public static class TunnelDefinitionSerializer
{
    public static byte[] Serialize(IReadOnlyList<TunnelDefinition> tunnels)
    {
        using var ms = new MemoryStream();
        var temp = new byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(temp, checked((ushort)tunnels.Count));
        ms.Write(temp);

        foreach (var tunnel in tunnels)
        {
            BinaryPrimitives.WriteUInt16BigEndian(temp, tunnel.TunnelId);
            ms.Write(temp);

            BinaryPrimitives.WriteUInt16BigEndian(temp, tunnel.PublicPort);
            ms.Write(temp);

            BinaryPrimitives.WriteUInt16BigEndian(temp, tunnel.TargetPort);
            ms.Write(temp);

            var hostBytes = Encoding.UTF8.GetBytes(tunnel.TargetHost);
            BinaryPrimitives.WriteUInt16BigEndian(temp, checked((ushort)hostBytes.Length));
            ms.Write(temp);

            ms.Write(hostBytes);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Fields must be read in the order Serialize writes them: target port comes before the host,
    /// not in property order. Short data throws EndOfStreamException, and bytes after the last
    /// tunnel are ignored.
    /// </summary>
    public static List<TunnelDefinition> Deserialize(byte[] data)
    {
        using var ms = new MemoryStream(data);
        var temp = new byte[2];

        ReadExactly(ms, temp);
        var count = BinaryPrimitives.ReadUInt16BigEndian(temp);

        var result = new List<TunnelDefinition>(count);

        for (var i = 0; i < count; i++)
        {
            ReadExactly(ms, temp);
            var tunnelId = BinaryPrimitives.ReadUInt16BigEndian(temp);

            ReadExactly(ms, temp);
            var publicPort = BinaryPrimitives.ReadUInt16BigEndian(temp);

            ReadExactly(ms, temp);
            var targetPort = BinaryPrimitives.ReadUInt16BigEndian(temp);

            ReadExactly(ms, temp);
            var hostLength = BinaryPrimitives.ReadUInt16BigEndian(temp);

            var hostBytes = new byte[hostLength];
            ReadExactly(ms, hostBytes);
            var host = Encoding.UTF8.GetString(hostBytes);

            result.Add(new TunnelDefinition
            {
                TunnelId = tunnelId,
                PublicPort = publicPort,
                TargetHost = host,
                TargetPort = targetPort
            });
        }

        return result;
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than requested. A zero return means the
    /// data ran out before the field was complete.
    /// </summary>
    private static void ReadExactly(Stream stream, byte[] buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var n = stream.Read(buffer, offset, buffer.Length - offset);
            if (n == 0) throw new EndOfStreamException();
            offset += n;
        }
    }
}

public enum MessageType : byte
{
    RegisterTunnels = 1,
    OpenConnection = 2,
    Data = 3,
    CloseConnection = 4,
    Ping = 5,
    Pong = 6
}

public sealed class TunnelPacket
{
    public MessageType Type { get; set; }
    public ushort TunnelId { get; set; }
    public int ConnectionId { get; set; }
    public byte[] Payload { get; set; } = [];

    public async Task WriteAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        var payloadLength = Payload.Length;
        // Offsets: byte 0 is the type, 1–2 the tunnel id, 3–6 the connection id, and 7–10 the
        // payload length.
        var header = new byte[1 + 2 + 4 + 4];

        header[0] = (byte)Type;
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(1, 2), TunnelId);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(3, 4), ConnectionId);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(7, 4), payloadLength);

        await stream.WriteAsync(header, cancellationToken);

        // An empty payload sends only the 11 header bytes.
        if (payloadLength > 0)
        {
            await stream.WriteAsync(Payload, cancellationToken);
        }

        // Flushes after every packet so buffered streams send it at once.
        await stream.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Null means the stream ended before a full header or a full payload arrived. A zero or
    /// negative length yields an empty payload.
    /// </summary>
    public static async Task<TunnelPacket?> ReadAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        var header = new byte[1 + 2 + 4 + 4];

        if (!await ReadExactlyAsync(stream, header, cancellationToken))
        {
            return null;
        }

        // The cast is not checked, so an unknown type byte becomes an unnamed MessageType value.
        var type = (MessageType)header[0];
        var tunnelId = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(1, 2));
        var connectionId = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(3, 4));
        var payloadLength = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(7, 4));

        var payload = Array.Empty<byte>();
        if (payloadLength > 0)
        {
            var received = await ReadPayloadAsync(stream, payloadLength, cancellationToken);
            if (received is null)
            {
                return null;
            }

            payload = received;
        }

        return new TunnelPacket
        {
            Type = type,
            TunnelId = tunnelId,
            ConnectionId = connectionId,
            Payload = payload
        };
    }

    private static async Task<byte[]?> ReadPayloadAsync(Stream stream, int length, CancellationToken cancellationToken)
    {
        // Starts at min(length, 81920) bytes and doubles only when the buffer is full, so a large
        // declared length does not allocate it all up front. For example, length 200000 grows
        // 81920 → 163840 → 200000.
        const int initialSize = 81920;
        var buffer = new byte[Math.Min(length, initialSize)];
        var offset = 0;

        while (offset < length)
        {
            if (offset == buffer.Length)
            {
                // Multiplies as long so doubling cannot overflow int before Math.Min caps it at
                // length.
                Array.Resize(ref buffer, (int)Math.Min(length, (long)buffer.Length * 2));
            }

            var n = await stream.ReadAsync(buffer.AsMemory(offset), cancellationToken);
            if (n == 0) return null;
            offset += n;
        }

        return buffer;
    }

    /// <summary>
    /// Returns false if the stream ends before the buffer is full, including when no bytes arrive
    /// at all.
    /// </summary>
    private static async Task<bool> ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        var offset = 0;

        while (offset < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(offset), cancellationToken);
            if (n == 0) return false;
            offset += n;
        }

        return true;
    }
}
