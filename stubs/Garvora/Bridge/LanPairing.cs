// Stand-in for the maker's Garvora.Device.Bridge library: the LAN pairing flow the apps share.
using System.Net.Http.Json;

namespace Garvora.Device.Bridge;

public abstract record LanPairOutcome<T>
{
    private LanPairOutcome() { }

    public sealed record Success(T Value) : LanPairOutcome<T>;
    public sealed record InvalidPin : LanPairOutcome<T>;
    public sealed record RateLimited : LanPairOutcome<T>;
    public sealed record Failed(string Reason) : LanPairOutcome<T>;
    public sealed record FingerprintChanged(string Presented) : LanPairOutcome<T>;
}

public static class LanPairAbandon
{
    /// <summary>The bridge names another certificate than the TLS channel presented: hand the token
    /// just issued back (failures ignored) and report the change.</summary>
    public static async Task<LanPairOutcome<T>> MismatchAsync<T>(
        HttpClient http, string baseUrl, string presented, string? token, CancellationToken ct = default)
    {
        if (!string.IsNullOrWhiteSpace(token))
        {
            try
            {
                using var _ = await http.PostAsJsonAsync(baseUrl + "/unpair", new { token }, ct);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException) { }
        }
        return new LanPairOutcome<T>.FingerprintChanged(presented);
    }
}

/// <summary>What the pairing screen shows: busy, the code to compare, a changed certificate, the last failure.</summary>
public sealed record LanPairState(bool Busy = false, string? Confirm = null, string? CertChanged = null, string? Error = null);

/// <summary>
/// Pairs with a bridge: reads its fingerprint, calls the pairer with it, and waits for the user to
/// compare the code with the bridge's screen before the paired value is handed on.
/// </summary>
public sealed class LanPairFlow<T> where T : class
{
    private readonly Func<T?> _current;
    private readonly Func<T, string?> _fingerprintOf;
    private readonly Action<T> _onPaired;
    private readonly Func<string, int, string, string, Task<LanPairOutcome<T>>> _pairer;
    private readonly Func<string, int, Task<LanProbe>>? _probe;
    private readonly LanCertWatch? _watch;
    private T? _pending;

    public LanPairFlow(Func<T?> current, Func<T, string?> fingerprintOf, Action<T> onPaired,
        Func<string, int, string, string, Task<LanPairOutcome<T>>> pairer,
        Func<string, int, Task<LanProbe>>? probe = null, LanCertWatch? watch = null)
    {
        _current = current;
        _fingerprintOf = fingerprintOf;
        _onPaired = onPaired;
        _pairer = pairer;
        _probe = probe;
        _watch = watch;
        if (watch is not null) watch.Changed += OnCertChanged;
    }

    public StateCell<LanPairState> State { get; } = new(new LanPairState());

    /// <summary>The code shown for comparison: the fingerprint's first twelve digits.</summary>
    public static string Code(string fingerprint) =>
        string.Join(" ", fingerprint.ToUpperInvariant().Take(12).Chunk(4).Select(c => new string(c)));

    public async Task Start(string host, int port, string pin)
    {
        _pending = null;
        State.Value = State.Value with { Busy = true, Confirm = null, Error = null };
        try
        {
            var probe = _probe is null ? await LanTls.ProbeAsync(host, port) : await _probe(host, port);
            if (probe is null)
            {
                Fail($"No bridge answers at {host}:{port}.");
                return;
            }

            switch (await _pairer(host, port, pin, probe.Fingerprint))
            {
                case LanPairOutcome<T>.Success s:
                    _pending = s.Value;
                    State.Value = State.Value with { Busy = false, Confirm = Code(probe.Fingerprint) };
                    break;
                case LanPairOutcome<T>.InvalidPin:
                    Fail("Wrong PIN.");
                    break;
                case LanPairOutcome<T>.RateLimited:
                    Fail("Too many attempts. Wait a minute and try again.");
                    break;
                case LanPairOutcome<T>.FingerprintChanged c:
                    Fail($"The bridge's certificate changed ({Code(c.Presented)}). Pair again.");
                    break;
                case LanPairOutcome<T>.Failed f:
                    Fail(f.Reason);
                    break;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Fail(ex.Message);
        }
    }

    /// <summary>The user's answer to the code comparison.</summary>
    public Task Confirm(bool matches)
    {
        var paired = _pending;
        _pending = null;
        if (matches && paired is not null)
        {
            State.Value = new LanPairState();
            _onPaired(paired);
        }
        else
        {
            State.Value = State.Value with { Confirm = null };
        }
        return Task.CompletedTask;
    }

    /// <summary>Clears a pending confirm or failure.</summary>
    public void Dismiss()
    {
        _pending = null;
        State.Value = State.Value with { Busy = false, Confirm = null, Error = null };
    }

    public void Reset()
    {
        _pending = null;
        State.Value = new LanPairState();
    }

    public void Detach()
    {
        if (_watch is not null) _watch.Changed -= OnCertChanged;
    }

    private void Fail(string error) => State.Value = State.Value with { Busy = false, Error = error };

    private void OnCertChanged(string pinned, string presented)
    {
        if (_current() is { } saved && string.Equals(_fingerprintOf(saved), pinned, StringComparison.OrdinalIgnoreCase))
            State.Value = State.Value with { CertChanged = presented };
    }
}
