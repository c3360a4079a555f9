using System.Net.WebSockets;
using System.Linq;
using System.Collections.Generic;
using Zallato.Protocol;
using Zallato.ClientWS.Models;

namespace Zallato.ClientWS.Networking;

/// <summary>
/// One WebSocket session: registers all tunnels, then dispatches incoming packets by type until the
/// socket closes. A new instance is built for each reconnect.
/// </summary>
public sealed class TunnelClient
{
    private readonly string _serverUrl;

    private readonly IReadOnlyList<
        TunnelConfiguration
    > _tunnels;

    /// <summary>
    /// Keyed by TunnelId cast to ushort, matching the id carried in packets.
    /// </summary>
    private readonly Dictionary<
        ushort,
        TunnelConfiguration
    > _tunnelMap;

    private ClientWebSocket? _ws;

    private readonly SemaphoreSlim _sendLock = new(1, 1);

    /// <summary>
    /// Guarded by lock because forwarders' background read loops run alongside the receive loop.
    /// </summary>
    private readonly Dictionary<
        int,
        TcpForwarder
    > _connections = new();

    public TunnelClient(
        string serverUrl,
        IReadOnlyList<TunnelConfiguration> tunnels)
    {
        _serverUrl = serverUrl;
        _tunnels = tunnels;

        _tunnelMap =
            tunnels.ToDictionary(
                t => (ushort)t.TunnelId
            );
    }

    /// <summary>
    /// Packets are handled one at a time in arrival order; a slow local write delays every later
    /// packet on the session.
    /// </summary>
    public async Task RunAsync()
    {
        using ClientWebSocket ws =
            new ClientWebSocket();

        _ws = ws;

        Console.WriteLine(
            "Connessione a " + _serverUrl + "..."
        );

        try
        {
            await ws.ConnectAsync(
                new Uri(_serverUrl),
                CancellationToken.None
            );

            Console.WriteLine(
                "WebSocket connesso."
            );
        }
        catch (Exception)
        {
        Console.WriteLine(
                "Server non raggiungibile"
        );

        // Returns without throwing so Program simply retries.
        return;
        }

        byte[] serializedTunnels =
            TunnelDefinitionSerializer.Serialize(
                _tunnels.Select(t =>
                    new TunnelDefinition
                    {
                        TunnelId =
                            (ushort)t.TunnelId,

                        PublicPort =
                            (ushort)t.PublicPort,

                        TargetHost =
                            t.TargetHost,

                        TargetPort =
                            (ushort)t.TargetPort
                    }
                ).ToList()
            );

        // Registration uses tunnel and connection ids of zero; the definitions travel in the
        // payload.
        TunnelPacket registerPacket =
            ProtocolExtensions.Create(
                MessageType.RegisterTunnels,
                0,
                0,
                serializedTunnels
            );

        // Registration must precede the receive loop so the server knows the tunnels before
        // opening connections.
        await SendPacketAsync(registerPacket);

        Console.WriteLine(
            $"Registrati {_tunnels.Count} tunnel."
        );

        foreach (TunnelConfiguration tunnel in _tunnels)
        {
            Console.WriteLine(
                $"  Tunnel {tunnel.TunnelId}: " +
                $"{tunnel.PublicPort} -> " +
                $"{tunnel.TargetHost}:{tunnel.TargetPort}"
            );
        }

        try
        {
            while (ws.State == WebSocketState.Open)
            {
                TunnelPacket? packet =
                    await ReceivePacketAsync(ws);

                if (packet == null)
                {
                    break;
                }

                switch (packet.Type)
                {
                    case MessageType.OpenConnection:
                        await HandleOpenConnectionAsync(packet);
                        break;

                    case MessageType.Data:
                        await HandleDataAsync(packet);
                        break;

                    case MessageType.CloseConnection:
                        await HandleCloseConnectionAsync(packet);
                        break;

                    case MessageType.Ping:
                        await HandlePingAsync(packet);
                        break;

                    case MessageType.Pong:
                        break;

                    default:
                        Console.WriteLine(
                            $"Messaggio non gestito: {packet.Type}"
                        );
                        break;
                }
            }
        }
        finally
        {
            // Runs on any exit, so no local sockets outlive the session.
            await CloseAllConnectionsAsync();

            Console.WriteLine(
                "WebSocket disconnesso."
            );
        }
    }

    private async Task HandleOpenConnectionAsync(
        TunnelPacket packet)
    {
        // Unknown ids are ignored rather than closing the session.
        if (!_tunnelMap.TryGetValue(
                packet.TunnelId,
                out var tunnel))
        {
            Console.WriteLine(
                $"TunnelId sconosciuto: {packet.TunnelId}"
            );

            return;
        }

Console.WriteLine(
    $"OPEN_CONNECTION - " +
    $"Tunnel {packet.TunnelId}, " +
    $"ConnectionId {packet.ConnectionId}"
);

        TcpForwarder forwarder =
            new TcpForwarder(
                packet.TunnelId,
                packet.ConnectionId,
                tunnel.TargetHost,
                (ushort)tunnel.TargetPort,
                SendPacketAsync
            );

// The forwarder is stored only after the local connect succeeds, so Data for a failed connect is
// never delivered.
try
{
    await forwarder.StartAsync();

    lock (_connections)
    {
        _connections[packet.ConnectionId] = forwarder;
    }
}
catch (Exception ex)
{
    Console.WriteLine(
        $"Errore TcpForwarder " +
        $"ConnectionId={packet.ConnectionId}: " +
        ex.Message
    );

    forwarder.Close();
}
    }

private async Task HandleDataAsync(
    TunnelPacket packet)
{
    TcpForwarder? forwarder = null;

    // Waits up to about 200 ms (20 tries of 10 ms) for the forwarder to appear before dropping the
    // payload.
    for (int i = 0; i < 20; i++)
    {
        lock (_connections)
        {
            _connections.TryGetValue(
                packet.ConnectionId,
                out forwarder
            );
        }

        if (forwarder != null)
        {
            break;
        }

        await Task.Delay(10);
    }

    if (forwarder == null)
    {
        Console.WriteLine(
            $"ConnectionId non trovato: {packet.ConnectionId}"
        );

        return;
    }

    await forwarder.WriteAsync(packet.Payload);
}

    private async Task HandleCloseConnectionAsync(
        TunnelPacket packet)
    {
        TcpForwarder? forwarder;

        lock (_connections)
        {
            _connections.TryGetValue(
                packet.ConnectionId,
                out forwarder
            );
        }

        if (forwarder == null)
        {
            return;
        }

Console.WriteLine(
    $"CLOSE_CONNECTION - " +
    $"ConnectionId {packet.ConnectionId}"
);

        // Closed before removal; a Data packet in between finds a closed forwarder and is dropped
        // by WriteAsync.
        await forwarder.CloseAsync();

        lock (_connections)
        {
            _connections.Remove(
                packet.ConnectionId
            );
        }
    }

    private async Task HandlePingAsync(
        TunnelPacket packet)
    {
        // Pong carries zero ids regardless of the ping's.
        TunnelPacket pong =
            ProtocolExtensions.Create(
                MessageType.Pong,
                0,
                0
            );

        await SendPacketAsync(pong);
    }

    /// <summary>
    /// Shared by the receive loop and every forwarder's read loop, so sends from different threads
    /// take turns on the socket. A CloseConnection, sent when a local peer closes, first drops its
    /// forwarder from the map.
    /// </summary>
    private async Task SendPacketAsync(
        TunnelPacket packet)
    {
        if (_ws == null)
        {
            throw new InvalidOperationException(
                "WebSocket non inizializzato."
            );
        }

        // Each packet is serialised whole and sent as one binary message with the end flag set.
        using var ms = new MemoryStream();

        await packet.WriteAsync(
            ms
        );

        byte[] data = ms.ToArray();

        if (packet.Type == MessageType.CloseConnection)
        {
            lock (_connections)
            {
                _connections.Remove(
                    packet.ConnectionId
                );
            }
        }

        await _sendLock.WaitAsync();

        try
        {
            await _ws.SendAsync(
                new ArraySegment<byte>(data),
                WebSocketMessageType.Binary,
                true,
                CancellationToken.None
            );
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Reassembles one binary message from its frames; text messages are skipped. Returns null on a
    /// Close frame.
    /// </summary>
    private static async Task<TunnelPacket?>
        ReceivePacketAsync(
            WebSocket ws)
    {
        bool receiving = true;

        using MemoryStream ms = new MemoryStream();

        byte[] buffer = new byte[65536];

        while (receiving)
        {
            try
            {
                WebSocketReceiveResult result =
                    await ws.ReceiveAsync(
                        new ArraySegment<byte>(buffer),
                        CancellationToken.None
                    );

                if (result.MessageType ==
                    WebSocketMessageType.Close)
                {
                    return null;
                }

                if (result.MessageType !=
                    WebSocketMessageType.Binary)
                {
                    continue;
                }

                ms.Write(
                    buffer,
                    0,
                    result.Count
                );

                if (result.EndOfMessage)
                {
                    break;
                }
            }
            catch (Exception ex)
            {
                // On a receive error the bytes gathered so far are still passed to
                // TunnelPacket.ReadAsync.
                receiving = false;

                Console.WriteLine("Disc 1: " + ex.Message);
            }
        }

        ms.Position = 0;

        return await TunnelPacket.ReadAsync(
            ms
        );
    }

    /// <summary>
    /// Snapshots and clears under the lock, then closes outside it so slow closes do not block
    /// other threads.
    /// </summary>
    private async Task CloseAllConnectionsAsync()
    {
        TcpForwarder[] forwarders;

        lock (_connections)
        {
            forwarders = _connections.Values.ToArray();

            _connections.Clear();
        }

        foreach (TcpForwarder forwarder in forwarders)
        {
            try
            {
                await forwarder.CloseAsync();
            }
            catch
            {
            }
        }
    }
}
