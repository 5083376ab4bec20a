/*
 * Publishes customer-display lines that arrive over a cloud WebSocket for one location, and maps
 * the socket's state to FeedState. Connect and Disconnect return at once and queue their work on
 * the thread pool. Each queued step holds _serial, so switching locations disposes the old client
 * before the next one is created, and _client and _locationId are touched only under it. When the
 * enabled check returns false, Connect queues nothing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Net;
using Garvora.Core.Session;
using Garvora.Core.Support;
using Garvora.Device;

namespace LanveFen.Feed;

// Облачный живой канал дисплея через WebSocket. Пока флаг enabled выключен, Connect только пишет
// в лог, а состояние остаётся Disconnected.
public sealed class CustomerMonitorClient(
    ISessionProviding sessions,
    Func<string> wsUrl,
    Func<bool>? enabled = null,
    IWsTransport? transport = null,
    Func<TimeSpan, CancellationToken, Task>? delay = null,
    ICoreLog? log = null) : ICloudDisplayFeed, IAsyncDisposable
{
    private readonly ISessionProviding _sessions = sessions;
    private readonly Func<string> _wsUrl = wsUrl;
    /// <summary>
    /// Read on every Connect; the default always allows.
    /// </summary>
    private readonly Func<bool> _enabled = enabled ?? (static () => true);
    /// <summary>
    /// Transport and delay go straight to the socket client; null leaves the choice to it.
    /// </summary>
    private readonly IWsTransport? _transport = transport;
    private readonly Func<TimeSpan, CancellationToken, Task>? _delay = delay;
    private readonly ICoreLog _log = log ?? NullCoreLog.Instance;

    private GarvoraWebSocketClient? _client;
    private string? _locationId;
    /// <summary>
    /// Capacity 1, so the bodies of Connect, Disconnect and DisposeAsync never overlap.
    /// </summary>
    private readonly SemaphoreSlim _serial = new(1, 1);

    public StateCell<FeedState> State { get; } = new(FeedState.Disconnected);
    /// <summary>
    /// Unlike the bridge feed, this starts as an empty list rather than null.
    /// </summary>
    public StateCell<IReadOnlyList<string>> Lines { get; } = new(Array.Empty<string>());

    // Только собирает адрес, соединения не открывает; locationId кодируется.
    public static string MonitorUrl(string relay, string locationId) =>
        relay + "?type=customer-monitor&locationId=" + Uri.EscapeDataString(locationId);

    public void Connect(string locationId)
    {
        if (!_enabled())
        {
            _log.Info("customer-monitor", "живой канал на контуре Яндекса пока недоступен — облачного запасного пути нет");
            return;
        }

        // Connect вызывается с UI-потока: синхронное завершение старого клиента здесь застывало бы
        // окно. Смена получателя сериализуется в фоне через _serial: пока старый клиент не
        // завершён, новый не создаётся.
        _ = Task.Run(async () =>
        {
            await _serial.WaitAsync().ConfigureAwait(false);
            try
            {
                // A repeated Connect for the same location with a live client does nothing, so the
                // socket is not reopened.
                if (_client is not null && _locationId == locationId) return;
                await StopClientAsync().ConfigureAwait(false);

                _locationId = locationId;
                // The URL is passed as a delegate, so _wsUrl is read when the client asks for it
                // rather than once here.
                var client = new GarvoraWebSocketClient(_sessions, () => MonitorUrl(_wsUrl(), locationId),
                    _transport, _delay, _log);
                // Any WsState other than Connected or Connecting maps to Disconnected.
                client.StateChanged += s => State.Value = s switch
                {
                    WsState.Connected => FeedState.Connected,
                    WsState.Connecting => FeedState.Connecting,
                    _ => FeedState.Disconnected,
                };
                // Messages that are not customer.display envelopes yield null and are ignored.
                client.RawMessageReceived += text =>
                {
                    var frames = DisplayFrames.FromCloud(text);
                    if (frames is not null) Lines.Value = frames;
                };
                // Stored before Connect, so a later queued Disconnect finds and disposes this
                // client.
                _client = client;
                client.Connect();
            }
            finally { _serial.Release(); }
        });
    }

    public void Disconnect()
    {
        // Set at once, before the background disposal, so observers see the drop immediately.
        State.Value = FeedState.Disconnected;
        _ = Task.Run(async () =>
        {
            await _serial.WaitAsync().ConfigureAwait(false);
            try { await StopClientAsync().ConfigureAwait(false); }
            finally { _serial.Release(); }
        });
    }

    // Под _serial: гасится ссылка ПЕРЕД Dispose (двойной Dispose не нужен и не вызывается).
    private async Task StopClientAsync()
    {
        var client = _client;
        _client = null;
        _locationId = null;
        if (client is not null) await client.DisposeAsync().ConfigureAwait(false);
        // Set again after disposal, so State reads Disconnected once the old client is gone.
        State.Value = FeedState.Disconnected;
    }

    public async ValueTask DisposeAsync()
    {
        // Waits its turn on _serial, so a switch already in progress finishes before the client is
        // stopped.
        await _serial.WaitAsync().ConfigureAwait(false);
        try { await StopClientAsync().ConfigureAwait(false); }
        finally { _serial.Release(); }
    }
}
