using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using Xunit;
using Zallato.ClientWS.Models;
using Zallato.ClientWS.Networking;
using Zallato.Protocol;

namespace Zallato.Tests;

/// <summary>
/// The test plays the tunnel server on loopback; the local service is a TcpListener.
/// </summary>
public sealed class TunnelClientTests : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private readonly TcpListener _local = new(IPAddress.Loopback, 0);
    private readonly HttpListener _http = new();
    private readonly List<TunnelConfiguration> _tunnels;

    public TunnelClientTests()
    {
        _local.Start();

        _tunnels =
        [
            new() { TunnelId = 1, PublicPort = 9000, TargetHost = "127.0.0.1", TargetPort = ((IPEndPoint)_local.LocalEndpoint).Port },
            new() { TunnelId = 2, PublicPort = 9001, TargetHost = "localhost", TargetPort = 8001 }
        ];
    }

    public void Dispose()
    {
        _local.Stop();
        _http.Close();
    }

    private static int FreePort()
    {
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        return port;
    }

    private async Task<(Task Run, WebSocket Ws)> StartSessionAsync()
    {
        int port = FreePort();
        _http.Prefixes.Add($"http://127.0.0.1:{port}/");
        _http.Start();

        Task run = new TunnelClient($"ws://127.0.0.1:{port}/", _tunnels).RunAsync();

        HttpListenerContext context = await _http.GetContextAsync().WaitAsync(Timeout);

        return (run, (await context.AcceptWebSocketAsync(null)).WebSocket);
    }

    private static async Task SendAsync(WebSocket ws, MessageType type, ushort tunnelId, int connectionId, byte[]? payload = null)
    {
        using MemoryStream ms = new();
        await ProtocolExtensions.Create(type, tunnelId, connectionId, payload).WriteAsync(ms);

        await ws.SendAsync(ms.ToArray(), WebSocketMessageType.Binary, true, CancellationToken.None);
    }

    private static async Task<TunnelPacket> ReceiveAsync(WebSocket ws)
    {
        TunnelPacket? packet = await TunnelPacket.ReadAsync(WebSocketStream.CreateReadableMessageStream(ws)).WaitAsync(Timeout);

        Assert.NotNull(packet);

        return packet;
    }

    [Fact]
    public async Task RunAsync_RegistersTunnelsThenBridgesConnection()
    {
        (_, WebSocket ws) = await StartSessionAsync();

        TunnelPacket register = await ReceiveAsync(ws);

        Assert.Equal(MessageType.RegisterTunnels, register.Type);
        Assert.Equal(
            _tunnels.Select(t => (t.TunnelId, t.PublicPort, t.TargetHost, t.TargetPort)),
            TunnelDefinitionSerializer.Deserialize(register.Payload).Select(t => ((int)t.TunnelId, (int)t.PublicPort, t.TargetHost, (int)t.TargetPort))
        );

        await SendAsync(ws, MessageType.OpenConnection, 1, 7);
        using TcpClient service = await _local.AcceptTcpClientAsync().WaitAsync(Timeout);
        NetworkStream stream = service.GetStream();

        await SendAsync(ws, MessageType.Data, 1, 7, [1, 2, 3]);
        byte[] buffer = new byte[3];
        await stream.ReadExactlyAsync(buffer).AsTask().WaitAsync(Timeout);
        Assert.Equal([1, 2, 3], buffer);

        await stream.WriteAsync(new byte[] { 4, 5 });
        TunnelPacket data = await ReceiveAsync(ws);
        Assert.Equal((MessageType.Data, (ushort)1, 7), (data.Type, data.TunnelId, data.ConnectionId));
        Assert.Equal([4, 5], data.Payload);

        await SendAsync(ws, MessageType.CloseConnection, 1, 7);
        Assert.Equal(0, await stream.ReadAsync(buffer).AsTask().WaitAsync(Timeout));

        await SendAsync(ws, MessageType.OpenConnection, 1, 8);
        (await _local.AcceptTcpClientAsync().WaitAsync(Timeout)).Close();
        TunnelPacket closed = await ReceiveAsync(ws);
        Assert.Equal((MessageType.CloseConnection, (ushort)1, 8), (closed.Type, closed.TunnelId, closed.ConnectionId));
    }

    [Fact]
    public async Task RunAsync_IgnoresUnknownTunnelAnswersPingAndEndsWithPeer()
    {
        (Task run, WebSocket ws) = await StartSessionAsync();
        await ReceiveAsync(ws);

        await SendAsync(ws, MessageType.OpenConnection, 99, 8);
        await SendAsync(ws, MessageType.Ping, 0, 0);

        Assert.Equal(MessageType.Pong, (await ReceiveAsync(ws)).Type);
        Assert.False(_local.Pending());

        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        await run.WaitAsync(Timeout);
    }

    [Fact]
    public async Task RunAsync_ReturnsWhenServerUnreachable()
    {
        await new TunnelClient($"ws://127.0.0.1:{FreePort()}/", _tunnels).RunAsync().WaitAsync(Timeout);
    }
}
