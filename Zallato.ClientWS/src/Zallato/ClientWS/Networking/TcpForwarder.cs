using System.Net.Sockets;
using Zallato.Protocol;

namespace Zallato.ClientWS.Networking;

/// <summary>
/// Bridges one server-side connection to one local TCP socket; bytes read locally go out as Data
/// packets through the supplied send callback.
/// </summary>
public sealed class TcpForwarder
{
    private readonly ushort _tunnelId;
    private readonly int _connectionId;
    private readonly string _targetHost;
    private readonly ushort _targetPort;
    private readonly Func<TunnelPacket, Task> _sendPacket;

    private readonly CancellationTokenSource _cts = new();

    private TcpClient? _tcpClient;
    private NetworkStream? _stream;

    public TcpForwarder(
        ushort tunnelId,
        int connectionId,
        string targetHost,
        ushort targetPort,
        Func<TunnelPacket, Task> sendPacket)
    {
        _tunnelId = tunnelId;
        _connectionId = connectionId;
        _targetHost = targetHost;
        _targetPort = targetPort;
        _sendPacket = sendPacket;
    }

    /// <summary>
    /// Connection failures propagate to the caller, which then calls Close. The read loop runs in
    /// the background, so this returns as soon as the socket is connected.
    /// </summary>
    public async Task StartAsync()
    {
        _tcpClient = new TcpClient();

Console.WriteLine(
    $"Connessione TCP locale {_targetHost}:{_targetPort} " +
    $"TunnelId={_tunnelId} " +
    $"ConnectionId={_connectionId}"
);

await _tcpClient.ConnectAsync(
    _targetHost,
    _targetPort,
    _cts.Token
);

        _stream = _tcpClient.GetStream();

Console.WriteLine(
    $"TCP locale connesso " +
    $"TunnelId={_tunnelId} " +
    $"ConnectionId={_connectionId}"
);

        // Fire-and-forget; the loop handles its own errors and always closes in its finally.
        _ = Task.Run(async () =>
        {
            try
            {
                await ReceiveTcpLoopAsync();
            }
            catch
            {
            }
        });
    }

    private async Task ReceiveTcpLoopAsync()
    {
        // Chunks are at most 64 KiB, so one local read never produces a larger Data payload.
        byte[] buffer = new byte[65536];

        try
        {
            while (!_cts.Token.IsCancellationRequested)
            {
                int bytes = await _stream!.ReadAsync(
                    buffer,
                    _cts.Token
                );

                // Zero bytes means the local peer closed; the server is told, the loop ends and
                // Close runs.
                if (bytes == 0)
                {
                    await _sendPacket(
                        ProtocolExtensions.Create(
                            MessageType.CloseConnection,
                            _tunnelId,
                            _connectionId
                        )
                    );

                    break;
                }

                // The chunk is copied because buffer is reused by the next read while the packet
                // may still be pending.
                byte[] data = new byte[bytes];

                Buffer.BlockCopy(
                    buffer,
                    0,
                    data,
                    0,
                    bytes
                );

                TunnelPacket packet =
                    ProtocolExtensions.Create(
                        MessageType.Data,
                        _tunnelId,
                        _connectionId,
                        data
                    );

                await _sendPacket(packet);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
Console.WriteLine(
    $"Errore TCP -> WS " +
    $"TunnelId={_tunnelId} " +
    $"ConnectionId={_connectionId}: " +
    ex.Message
);
        }
        finally
        {
            Close();
        }
    }

    /// <summary>
    /// Writes arriving before StartAsync set the stream, or after a failure, are silently dropped.
    /// </summary>
    public async Task WriteAsync(byte[] data)
    {
        if (_stream == null)
        {
            return;
        }

        try
        {
            await _stream.WriteAsync(
                data,
                _cts.Token
            );

            await _stream.FlushAsync(
                _cts.Token
            );
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
Console.WriteLine(
    $"Errore WS -> TCP " +
    $"TunnelId={_tunnelId} " +
    $"ConnectionId={_connectionId}: " +
    ex.Message
);

            Close();
        }
    }

    public async Task CloseAsync()
    {
        Close();

        await Task.CompletedTask;
    }

    /// <summary>
    /// Can run twice, from the read loop's finally and from the client; exceptions from the second
    /// pass, such as the disposed token source, are swallowed, but the log line prints each time.
    /// </summary>
    public void Close()
    {
        try
        {
            if (!_cts.IsCancellationRequested)
            {
                _cts.Cancel();
            }

            _stream?.Close();
            _tcpClient?.Close();

            _stream?.Dispose();
            _tcpClient?.Dispose();

            _cts.Dispose();
        }
        catch
        {
        }

Console.WriteLine(
    $"TCP Forwarder chiuso " +
    $"TunnelId={_tunnelId} " +
    $"ConnectionId={_connectionId}"
);
    }
}
