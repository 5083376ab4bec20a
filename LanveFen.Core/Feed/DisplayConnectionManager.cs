/*
 * Chooses which of two display feeds supplies the shown lines: the bridge whenever it is
 * Connected, otherwise the cloud, and None when neither is. Start subscribes to both feeds' state
 * and line cells and then runs a loop that calls Tick every RetryInterval, reconnecting the bridge
 * while it is Disconnected. OnStates handles every state change by recomputing Transport and by
 * closing or opening the cloud feed. _locationId, _endpoint, _running and _loop are shared between
 * callers and feed callbacks under _gate. Stop undoes Start.
 */
using DisplayBridgeEndpoint = LanveFen.Data.BridgeEndpoint;
using Garvora.Device;

namespace LanveFen.Feed;

// Мост в приоритете; пока он недоступен, строки идут облачным каналом.
//
// Трафик ограничен: проба моста идёт только пока мост отключён, облачный канал открывается —
// только пока его вовсе нет.
public sealed class DisplayConnectionManager : IAsyncDisposable
{
    public static readonly TimeSpan DefaultRetryInterval = TimeSpan.FromSeconds(5);

    private readonly ILocalDisplayFeed _bridge;
    private readonly ICloudDisplayFeed _cloud;
    /// <summary>
    /// Waits between bridge attempts; cancelling its token ends the loop.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private string? _locationId;
    private DisplayBridgeEndpoint? _endpoint;
    private bool _running;
    private CancellationTokenSource? _loop;
    private readonly object _gate = new();

    public DisplayConnectionManager(
        ILocalDisplayFeed bridge,
        ICloudDisplayFeed cloud,
        TimeSpan? retryInterval = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _bridge = bridge;
        _cloud = cloud;
        RetryInterval = retryInterval ?? DefaultRetryInterval;
        _delay = delay ?? ((d, ct) => Task.Delay(d, ct));
    }

    public StateCell<Transport> Transport { get; } = new(Feed.Transport.None);
    public StateCell<IReadOnlyList<string>> Lines { get; } = new(Array.Empty<string>());
    public TimeSpan RetryInterval { get; }
    public bool Running { get { lock (_gate) return _running; } }

    public void Start(string locationId, DisplayBridgeEndpoint? endpoint)
    {
        CancellationTokenSource loop;
        lock (_gate)
        {
            _locationId = locationId;
            _endpoint = endpoint;
            // A repeated Start only updates the location and endpoint; the endpoint is used on the
            // next Tick.
            if (_running) return;
            _running = true;
            loop = _loop = new CancellationTokenSource();
        }
        // Subscribed once per Start and removed in Stop, so handlers are never doubled.
        _bridge.Lines.Changed += OnBridgeLines;
        _cloud.Lines.Changed += OnCloudLines;
        _bridge.State.Changed += OnStates;
        _cloud.State.Changed += OnStates;

        // Уже полученные строки моста показываем сразу.
        var seed = _bridge.Lines.Value;
        if (seed is not null) Lines.Value = seed;

        // The argument does not matter; OnStates reads both feeds' current states.
        OnStates(FeedState.Disconnected); // первый раунд попытки сразу, не через интервал
        _ = Task.Run(() => RetryLoopAsync(loop.Token));
    }

    // Новые параметры моста: рвём соединение и сразу начинаем новый раунд, не дожидаясь интервала.
    // Остановленный менеджер не запускается — только запоминает параметры.
    public void UpdateBridge(DisplayBridgeEndpoint? endpoint)
    {
        lock (_gate) _endpoint = endpoint;
        // The bridge is dropped even for a null endpoint, and Tick then skips it.
        _bridge.Disconnect();
        // An immediate Tick avoids waiting up to RetryInterval (5 s by default).
        if (endpoint is not null && Running) Tick();
    }

    public void Stop()
    {
        CancellationTokenSource? loop;
        lock (_gate)
        {
            // A second Stop returns at once, so DisposeAsync after Stop does nothing.
            if (!_running) return;
            _running = false;
            loop = _loop;
            _loop = null;
        }
        // RetryLoopAsync catches this cancellation and ends.
        loop?.Cancel();
        loop?.Dispose();
        _bridge.Lines.Changed -= OnBridgeLines;
        _cloud.Lines.Changed -= OnCloudLines;
        _bridge.State.Changed -= OnStates;
        _cloud.State.Changed -= OnStates;
        // Feeds are disconnected after unsubscribing, so their final state changes cannot reopen
        // the cloud.
        _bridge.Disconnect();
        _cloud.Disconnect();
        Transport.Value = Feed.Transport.None;
    }

    // Строки моста принимаются всегда, облачные — только пока облако текущий транспорт.
    private void OnBridgeLines(IReadOnlyList<string>? lines)
    {
        // null, the bridge's starting value, is skipped so the current lines stay.
        if (lines is not null) Lines.Value = lines;
    }

    private void OnCloudLines(IReadOnlyList<string> lines)
    {
        // Cloud lines arriving while the bridge is the transport are dropped.
        if (Transport.Value == Feed.Transport.Cloud) Lines.Value = lines;
    }

    private void OnStates(FeedState _)
    {
        // Ignores callbacks that arrive after Stop.
        if (!Running) return;
        var b = _bridge.State.Value;
        var c = _cloud.State.Value;
        // Example: bridge Connecting and cloud Connected gives Cloud; a Connected bridge gives
        // Local whatever the cloud reports.
        Transport.Value = b == FeedState.Connected ? Feed.Transport.Local
            : c == FeedState.Connected ? Feed.Transport.Cloud
            : Feed.Transport.None;

        // Мост доступен — облачный канал закрыт; недоступен (и канала нет) — открываем.
        if (b == FeedState.Connected) _cloud.Disconnect();
        else if (c == FeedState.Disconnected)
        {
            string? loc;
            lock (_gate) loc = _locationId;
            if (loc is not null) _cloud.Connect(loc);
        }
    }

    // Проба моста: подключаемся, если мост сейчас отключён.
    internal void Tick()
    {
        DisplayBridgeEndpoint? endpoint;
        lock (_gate)
        {
            // Does nothing after Stop.
            if (!_running) return;
            endpoint = _endpoint;
        }
        // A bridge that is Connecting or Connected is left alone.
        if (endpoint is not null && _bridge.State.Value == FeedState.Disconnected)
            _bridge.Connect(endpoint);
    }

    private async Task RetryLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The first Tick runs without waiting, then one runs per interval.
                Tick();
                await _delay(RetryInterval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* Stop */ }
    }

    public ValueTask DisposeAsync()
    {
        Stop();
        return ValueTask.CompletedTask;
    }
}
