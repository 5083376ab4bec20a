// Stand-in for the maker's "garvora-hardware-bridge" (on the till's PC) and its cloud relay, so the
// display's three routes can run here: HTTP on 127.0.0.1 for this PC, HTTPS with a self-signed
// certificate for the LAN, and a WebSocket relay. The till's lines come in as POST /display.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace HardwareBridge;

public sealed record BridgeOptions(int LocalPort = 9100, int LanPort = 9101, int RelayPort = 9200,
    string LanAddress = "0.0.0.0");

public sealed class BridgeServer : IAsyncDisposable
{
    private const int MaxWrongPins = 5;

    private readonly WebApplication _app;
    private readonly ConcurrentDictionary<string, byte> _tokens = new();
    private readonly ConcurrentDictionary<Channel<string>, byte> _streams = new();
    private readonly ConcurrentDictionary<WebSocket, string> _relay = new();
    private int _wrongPins;
    private string? _lastFrame;

    private BridgeServer(BridgeOptions o)
    {
        Options = o;
        Pin = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        var cert = SelfSigned();
        Fingerprint = Convert.ToHexString(SHA256.HashData(cert.RawData));

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, o.LocalPort);
            k.Listen(IPAddress.Parse(o.LanAddress), o.LanPort, l => l.UseHttps(cert));
            k.Listen(IPAddress.Loopback, o.RelayPort);
        });
        _app = builder.Build();
        _app.UseWebSockets();
        _app.MapGet("/health", () => Results.Json(new { service = "garvora-hardware-bridge" }));
        _app.MapPost("/pair", Pair);
        _app.MapPost("/unpair", async (HttpRequest req) =>
        {
            if (Field(await JsonDocument.ParseAsync(req.Body), "token") is { } t) _tokens.TryRemove(t, out _);
            return Results.Ok();
        });
        _app.MapGet("/events", Events);
        _app.MapPost("/display", Display);
        _app.Map("/relay", Relay);
    }

    public BridgeOptions Options { get; }
    public string Pin { get; }
    public string Fingerprint { get; }

    public static async Task<BridgeServer> StartAsync(BridgeOptions o)
    {
        var server = new BridgeServer(o);
        await server._app.StartAsync();
        return server;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    private static X509Certificate2 SelfSigned()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=garvora-hardware-bridge", key, HashAlgorithmName.SHA256);
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    private static string? Field(JsonDocument doc, string name) =>
        doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private async Task<IResult> Pair(HttpRequest req)
    {
        if (!req.IsHttps) return Results.NotFound();
        if (Volatile.Read(ref _wrongPins) >= MaxWrongPins) return Results.StatusCode(429);
        if (Field(await JsonDocument.ParseAsync(req.Body), "pin") != Pin)
        {
            Interlocked.Increment(ref _wrongPins);
            return Results.StatusCode(403);
        }
        Interlocked.Exchange(ref _wrongPins, 0);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _tokens[token] = 0;
        return Results.Json(new { token, fingerprint = Fingerprint });
    }

    private async Task Events(HttpContext ctx)
    {
        if (ctx.Request.IsHttps && !_tokens.ContainsKey(ctx.Request.Query["token"].ToString()))
        {
            ctx.Response.StatusCode = 401;
            return;
        }
        var stream = Channel.CreateUnbounded<string>();
        if (_lastFrame is { } last) stream.Writer.TryWrite(last);
        _streams[stream] = 0;
        try
        {
            ctx.Response.ContentType = "text/event-stream";
            await ctx.Response.WriteAsync(": connected\n\n", ctx.RequestAborted);
            await foreach (var frame in stream.Reader.ReadAllAsync(ctx.RequestAborted))
            {
                await ctx.Response.WriteAsync($"event: customer.display\ndata: {frame}\n\n", ctx.RequestAborted);
            }
        }
        catch (OperationCanceledException) { }
        finally { _streams.TryRemove(stream, out _); }
    }

    private async Task Display(HttpContext ctx)
    {
        if (ctx.Connection.LocalPort != Options.LocalPort)
        {
            ctx.Response.StatusCode = 404;
            return;
        }
        var lines = await JsonSerializer.DeserializeAsync<string[]>(ctx.Request.Body) ?? [];
        var frame = _lastFrame = JsonSerializer.Serialize(new { data = new { lines } });
        foreach (var s in _streams.Keys) s.Writer.TryWrite(frame);

        var location = ctx.Request.Query["locationId"].ToString();
        var cloud = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { type = "customer.display", lines }));
        foreach (var (ws, loc) in _relay)
        {
            if (loc.Length == 0 || loc != location) continue;
            try { await ws.SendAsync(cloud, WebSocketMessageType.Text, true, ctx.RequestAborted); }
            catch (WebSocketException) { _relay.TryRemove(ws, out _); }   // a subscriber that just left
        }
    }

    private async Task Relay(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest || ctx.Connection.LocalPort != Options.RelayPort)
        {
            ctx.Response.StatusCode = 400;
            return;
        }
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        _relay[ws] = ctx.Request.Query["locationId"].ToString();
        try
        {
            var buffer = new byte[1024];
            while ((await ws.ReceiveAsync(buffer, ctx.RequestAborted)).MessageType != WebSocketMessageType.Close) { }
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        finally { _relay.TryRemove(ws, out _); }
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var s in _streams.Keys) s.Writer.TryComplete();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
