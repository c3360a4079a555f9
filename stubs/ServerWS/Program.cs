// Stand-in for the tunnel server "ServerWS", which is not in this repository: it accepts one
// client's WebSocket at a time, listens on the PublicPorts that the client registers and relays
// every public TCP connection through the client, packet by packet.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using Zallato.Protocol;

namespace Zallato.ServerWS;

class Program
{
    static async Task Main(string[] args)
    {
        // The client's ws:// Url becomes the listener's http:// prefix.
        string url = args.Length > 0 ? args[0] : "ws://localhost:5000/";

        HttpListener listener = new();
        listener.Prefixes.Add("http" + url[2..]);
        listener.Start();

        Console.WriteLine("ServerWS (stand-in) in ascolto su " + url);

        while (true)
        {
            HttpListenerContext context = await listener.GetContextAsync();

            if (!context.Request.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                continue;
            }

            HttpListenerWebSocketContext webSocketContext =
                await context.AcceptWebSocketAsync(null);

            Console.WriteLine("Client connesso.");

            await new Session(webSocketContext.WebSocket).RunAsync();

            Console.WriteLine("Client disconnesso.");
        }
    }
}

sealed class Session(WebSocket ws)
{
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    private readonly List<TcpListener> _listeners = new();
    private readonly ConcurrentDictionary<int, TcpClient> _connections = new();
    private int _lastConnectionId;

    public async Task RunAsync()
    {
        _ = PingLoopAsync();

        try
        {
            while (ws.State == WebSocketState.Open)
            {
                TunnelPacket? packet = await TunnelPacket.ReadAsync(
                    WebSocketStream.CreateReadableMessageStream(ws)
                );

                if (packet == null)
                {
                    break;
                }

                switch (packet.Type)
                {
                    case MessageType.RegisterTunnels:
                        Register(packet.Payload);
                        break;

                    case MessageType.Data:
                        if (_connections.TryGetValue(packet.ConnectionId, out TcpClient? target))
                        {
                            // A public peer gone under the write ends its connection, not the session.
                            try
                            {
                                await target.GetStream().WriteAsync(packet.Payload);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        break;

                    case MessageType.CloseConnection:
                        if (_connections.TryRemove(packet.ConnectionId, out TcpClient? closed))
                        {
                            closed.Close();
                        }
                        break;

                    case MessageType.Pong:
                        Console.WriteLine("Pong ricevuto.");
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Errore sessione: " + ex.Message);
        }
        finally
        {
            _cts.Cancel();

            foreach (TcpListener listener in _listeners)
            {
                listener.Stop();
            }

            foreach (TcpClient connection in _connections.Values)
            {
                connection.Close();
            }
        }
    }

    private void Register(byte[] payload)
    {
        foreach (TunnelDefinition tunnel in TunnelDefinitionSerializer.Deserialize(payload))
        {
            Console.WriteLine(
                $"  Tunnel {tunnel.TunnelId}: " +
                $"{tunnel.PublicPort} -> " +
                $"{tunnel.TargetHost}:{tunnel.TargetPort}"
            );

            TcpListener listener = new(IPAddress.Loopback, tunnel.PublicPort);
            listener.Start();
            _listeners.Add(listener);

            _ = AcceptLoopAsync(listener, tunnel.TunnelId);
        }
    }

    private async Task AcceptLoopAsync(TcpListener listener, ushort tunnelId)
    {
        try
        {
            while (true)
            {
                TcpClient connection = await listener.AcceptTcpClientAsync(_cts.Token);
                int connectionId = Interlocked.Increment(ref _lastConnectionId);
                _connections[connectionId] = connection;

                Console.WriteLine($"OPEN_CONNECTION - Tunnel {tunnelId}, ConnectionId {connectionId}");

                await SendAsync(ProtocolExtensions.Create(MessageType.OpenConnection, tunnelId, connectionId));

                _ = RelayAsync(connection, tunnelId, connectionId);
            }
        }
        catch (Exception)
        {
            // The listener stopped with the session.
        }
    }

    /// <summary>
    /// Public socket -> client; the public peer closing sends CloseConnection, unless the client
    /// closed it first.
    /// </summary>
    private async Task RelayAsync(TcpClient connection, ushort tunnelId, int connectionId)
    {
        byte[] buffer = new byte[65536];

        try
        {
            int bytes;

            while ((bytes = await connection.GetStream().ReadAsync(buffer, _cts.Token)) > 0)
            {
                await SendAsync(ProtocolExtensions.Create(MessageType.Data, tunnelId, connectionId, buffer[..bytes]));
            }

            if (_connections.TryRemove(connectionId, out _))
            {
                connection.Close();

                Console.WriteLine($"CLOSE_CONNECTION - ConnectionId {connectionId}");

                await SendAsync(ProtocolExtensions.Create(MessageType.CloseConnection, tunnelId, connectionId));
            }
        }
        catch (Exception)
        {
            // The socket or the session closed under the read.
        }
    }

    private async Task PingLoopAsync()
    {
        try
        {
            while (true)
            {
                await Task.Delay(5000, _cts.Token);
                await SendAsync(ProtocolExtensions.Create(MessageType.Ping));
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Relays and pings share the socket, so one whole message goes out at a time.
    /// </summary>
    private async Task SendAsync(TunnelPacket packet)
    {
        using MemoryStream ms = new();
        await packet.WriteAsync(ms);

        await _sendLock.WaitAsync();

        try
        {
            await ws.SendAsync(ms.ToArray(), WebSocketMessageType.Binary, true, CancellationToken.None);
        }
        finally
        {
            _sendLock.Release();
        }
    }
}
