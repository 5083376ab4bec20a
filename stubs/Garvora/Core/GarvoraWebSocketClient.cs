// Stand-in for the maker's Garvora.Core.Net library: a reconnecting text WebSocket client.
using System.Net.WebSockets;
using System.Text;
using Garvora.Core.Session;
using Garvora.Core.Support;

namespace Garvora.Core.Net;

public enum WsState { Disconnected, Connecting, Connected }

/// <summary>How the socket is opened.</summary>
public interface IWsTransport
{
    Task<WebSocket> ConnectAsync(Uri url, CancellationToken ct);
}

/// <summary>Connects to the URL its Func gives, reports each text message, and reconnects after
/// <see cref="ReconnectDelay"/> until it is disposed.</summary>
public sealed class GarvoraWebSocketClient(
    ISessionProviding sessions,
    Func<string> url,
    IWsTransport? transport = null,
    Func<TimeSpan, CancellationToken, Task>? delay = null,
    ICoreLog? log = null) : IAsyncDisposable
{
    public static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(3);

    private readonly Func<TimeSpan, CancellationToken, Task> _delay = delay ?? ((d, ct) => Task.Delay(d, ct));
    private readonly ICoreLog _log = log ?? NullCoreLog.Instance;
    private readonly CancellationTokenSource _cts = new();
    private WebSocket? _socket;
    private Task _loop = Task.CompletedTask;

    private readonly ISessionProviding _sessions = sessions;   // the maker's client signs the socket with it; the stand-in relay is open

    public event Action<WsState>? StateChanged;
    public event Action<string>? RawMessageReceived;

    public void Connect() => _loop = Task.Run(() => RunAsync(_cts.Token));

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            StateChanged?.Invoke(WsState.Connecting);
            try
            {
                using var ws = transport is null ? await OpenAsync(new Uri(url()), ct) : await transport.ConnectAsync(new Uri(url()), ct);
                _socket = ws;
                StateChanged?.Invoke(WsState.Connected);
                await ReceiveAsync(ws, ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _log.Debug("ws", $"{ex.GetType().Name}: {ex.Message}");
            }
            catch (Exception) { }

            _socket = null;
            StateChanged?.Invoke(WsState.Disconnected);
            try { await _delay(ReconnectDelay, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    private static async Task<WebSocket> OpenAsync(Uri uri, CancellationToken ct)
    {
        var ws = new ClientWebSocket();
        await ws.ConnectAsync(uri, ct);
        return ws;
    }

    private async Task ReceiveAsync(WebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[8192];
        var message = new MemoryStream();
        while (ws.State == WebSocketState.Open)
        {
            var r = await ws.ReceiveAsync(buffer, ct);
            if (r.MessageType == WebSocketMessageType.Close) return;
            message.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            if (r.MessageType == WebSocketMessageType.Text)
                RawMessageReceived?.Invoke(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
            message.SetLength(0);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_socket is { State: WebSocketState.Open } ws)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token); }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
        }
        _cts.Cancel();
        await _loop;
        _cts.Dispose();
    }
}
