/*
 * Keeps one SSE stream open to a display bridge and publishes the parsed display lines, the
 * connection state and a pairing problem through three state cells. Connect cancels any earlier
 * run, raises a generation counter under _gate and starts RunAsync in the background. A run
 * publishes only while its captured generation is still current, so a stale run that finishes late
 * cannot overwrite what a newer Connect or Disconnect set. A LAN endpoint gets a token URL and a
 * client bound to its fingerprint; otherwise the local port is probed first.
 */
using System.Net.Http.Headers;
using Garvora.Core.Support;
using Garvora.Device;
using Garvora.Device.Bridge;
using DisplayBridgeEndpoint = LanveFen.Data.BridgeEndpoint;
using LocalBridgeProbe = LanveFen.Bridge.LocalBridgeProbe;

namespace LanveFen.Feed;

// Показ с моста: LAN-мост по паре (адрес, токен, отпечаток сертификата) или локальный мост,
// найденный пробой порта. Поток событий моста читается как SSE.
//
// Разрыв НЕ стирает строки: новый раунд запускает менеджер подключения.
public sealed class BridgeSseClient : ILocalDisplayFeed, IDisposable
{
    /// <summary>
    /// Maps a certificate fingerprint (null for the local bridge) to an HttpClient; each run
    /// disposes the client it receives.
    /// </summary>
    private readonly Func<string?, HttpClient> _clientFor;
    /// <summary>
    /// Yields the local bridge port, or null when none is found.
    /// </summary>
    private readonly Func<CancellationToken, Task<int?>> _findLocalPort;
    private readonly ICoreLog _log;

    /// <summary>
    /// Token source of the active run, swapped only under _gate.
    /// </summary>
    private CancellationTokenSource? _run;
    /// <summary>
    /// Raised by both Connect and Disconnect, so a run that captured 3 stops publishing once either
    /// call moves it to 4.
    /// </summary>
    private long _generation;
    private readonly object _gate = new();

    public BridgeSseClient(
        Func<string?, HttpClient>? clientFor = null,
        Func<CancellationToken, Task<int?>>? findLocalPort = null,
        ICoreLog? log = null,
        LanCertWatch? watch = null)
    {
        // The default passes an infinite timespan, because the event stream has no set end.
        _clientFor = clientFor ?? (fp => LanHttp.Client(fp, System.Threading.Timeout.InfiniteTimeSpan, null, watch));
        // The run's token goes to the probe, so Disconnect also aborts a probe in progress.
        _findLocalPort = findLocalPort ?? (ct => LocalBridgeProbe.FindAsync(600, ct));
        _log = log ?? NullCoreLog.Instance;
    }

    public StateCell<FeedState> State { get; } = new(FeedState.Disconnected);
    public StateCell<IReadOnlyList<string>?> Lines { get; } = new(null);
    public StateCell<BridgeFeedProblem?> Problem { get; } = new(null);

    public void Connect(DisplayBridgeEndpoint endpoint)
    {
        // Any previous run is cancelled and its generation retired first, so at most one run can
        // publish.
        Disconnect();
        CancellationTokenSource run;
        long gen;
        lock (_gate)
        {
            run = _run = new CancellationTokenSource();
            // Taken in the same lock as the token source, so Current(gen) holds for exactly this
            // run.
            gen = ++_generation;
        }
        // Set synchronously, so callers see Connecting before the background run begins.
        State.Value = FeedState.Connecting;
        _ = Task.Run(() => RunAsync(endpoint, gen, run.Token));
    }

    public void Disconnect()
    {
        CancellationTokenSource? old;
        lock (_gate)
        {
            old = _run;
            _run = null;
            _generation++;
        }
        if (old is not null)
        {
            old.Cancel();
            old.Dispose();
        }
        State.Value = FeedState.Disconnected;
    }

    private bool Current(long gen)
    {
        lock (_gate) return gen == _generation;
    }

    private void SetState(long gen, FeedState s)
    {
        if (Current(gen)) State.Value = s;
    }

    private async Task RunAsync(DisplayBridgeEndpoint endpoint, long gen, CancellationToken ct)
    {
        string url;
        HttpClient client;
        if (endpoint is DisplayBridgeEndpoint.Lan lan)
        {
            url = lan.Config.BaseUrl + "/events?token=" + Uri.EscapeDataString(lan.Config.Token);
            client = _clientFor(lan.Config.Fingerprint);
        }
        else
        {
            // Локальный мост: порт узнаём пробой в фоне.
            int? port;
            // Cancellation during the probe exits without touching state, because Disconnect has
            // already set Disconnected.
            try { port = await _findLocalPort(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }

            if (port is null)
            {
                // NoLocalBridge separates "no bridge found" from an ordinary drop.
                if (Current(gen)) Problem.Value = BridgeFeedProblem.NoLocalBridge;
                SetState(gen, FeedState.Disconnected);
                return;
            }

            // Loopback uses plain HTTP with no token and no fingerprint.
            url = $"http://127.0.0.1:{port}/events";
            client = _clientFor(null);
        }

        try
        {
            // The client is disposed when this run ends, so every run gets a fresh one from
            // _clientFor.
            using var http = client;
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Accept.ParseAdd("text/event-stream");

            // ResponseHeadersRead returns once headers arrive instead of buffering an endless
            // body.
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            var code = (int)resp.StatusCode;
            // 401 or 403 marks the pair Rejected, so the caller can ask for a new pair instead of
            // retrying the same one.
            if (code is 401 or 403)
            {
                _log.Warn("bridge-sse", $"мост отверг пару (HTTP {code}) — нужна новая пара");
                if (Current(gen)) Problem.Value = BridgeFeedProblem.Rejected;
                SetState(gen, FeedState.Disconnected);
                return;
            }
            // Other failure codes count as a plain drop; Problem is left unchanged.
            if (!resp.IsSuccessStatusCode)
            {
                _log.Debug("bridge-sse", $"HTTP {code}");
                SetState(gen, FeedState.Disconnected);
                return;
            }

            // Problem clears only after a successful response, so an earlier Rejected or
            // NoLocalBridge stays visible until a connection works.
            if (Current(gen)) Problem.Value = null;
            SetState(gen, FeedState.Connected);

            await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await SseReader.ReadAsync(stream, ev =>
                {
                    // Events from a superseded run are dropped even before the stream notices
                    // cancellation.
                    if (!Current(gen)) return;
                    var frames = DisplayFrames.FromBridge(ev.Event, ev.Data);
                    // Events that are not display frames give null and leave the current lines as
                    // they are.
                    if (frames is not null) Lines.Value = frames;
                },
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        catch (Exception ex)
        {
            // Сменившийся серт — не просто разрыв: нужна новая сверка кода.
            if (LanTls.CertChangeIn(ex) is not null)
                _log.Warn("bridge-sse", "сертификат моста сменился — нужна новая сверка кода");
            else
                _log.Debug("bridge-sse", $"соединение не вышло: {ex.GetType().Name}: {ex.Message}");
        }

        // Reached after the stream ends or a non-cancellation error.
        SetState(gen, FeedState.Disconnected);
    }

    public void Dispose() => Disconnect();
}
