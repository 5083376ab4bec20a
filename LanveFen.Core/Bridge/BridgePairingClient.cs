/*
 * Pairs this display with a LAN bridge by posting a PIN, plus an optional device id and name, to
 * the bridge's /pair endpoint through an HTTP client built for the expected certificate
 * fingerprint. The reply becomes a LanPairOutcome: 403 means a bad PIN, 429 means rate limiting,
 * and other non-success codes are failures. A successful reply must carry a token. If it reports a
 * different fingerprint, the attempt goes to LanPairAbandon instead. Network errors are first
 * checked for a changed certificate before being reported as plain failures.
 */
namespace LanveFen.Bridge;

using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Device.Bridge;
using LanveFen.Data;

public sealed class BridgePairingClient(Func<string, HttpClient>? clientFor = null)
{
    /// <summary>
    /// The factory gets the upper-cased fingerprint, and PairAsync calls it once per attempt.
    /// </summary>
    private readonly Func<string, HttpClient> _clientFor =
        clientFor ?? (fp => LanHttp.Client(fp));

    public async Task<LanPairOutcome<BridgeConfig>> PairAsync(
        string host, int port, string pin, string fingerprint,
        string? deviceId = null, string? deviceName = null, CancellationToken ct = default)
    {
        // Upper-casing here and on the reply makes the comparison below case-insensitive, so
        // "ab:cd" matches "AB:CD".
        var fp = fingerprint.ToUpperInvariant();
        var body = new JsonObject { ["pin"] = pin.Trim() };
        if (!string.IsNullOrWhiteSpace(deviceId)) body["deviceId"] = deviceId;
        if (!string.IsNullOrWhiteSpace(deviceName)) body["deviceName"] = deviceName;

        var baseUrl = LanHttp.BaseUrl(host, port, fp);
        var http = _clientFor(fp);
        try
        {
            using var content = new StringContent(
                body.ToJsonString(), Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(baseUrl + "/pair", content, ct)
                .ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Forbidden)
                return new LanPairOutcome<BridgeConfig>.InvalidPin();
            if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                return new LanPairOutcome<BridgeConfig>.RateLimited();
            if (!resp.IsSuccessStatusCode)
                return new LanPairOutcome<BridgeConfig>.Failed($"HTTP {(int)resp.StatusCode}");

            JsonObject? json;
            try
            {
                // A body that is not JSON, or not a JSON object, leaves json null, so the token is
                // null and the result is "no token in response".
                json = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false))
                    as JsonObject;
            }
            catch (JsonException) { json = null; }

            var token = Str(json, "token");
            var presented = Str(json, "fingerprint")?.ToUpperInvariant();
            // A reply without a fingerprint is accepted. A different one is checked before the
            // token, so it is abandoned even when a token came back.
            if (presented is not null && presented != fp)
            {
                return await LanPairAbandon.MismatchAsync<BridgeConfig>(
                    http, baseUrl, presented, token, ct).ConfigureAwait(false);
            }
            if (string.IsNullOrWhiteSpace(token))
                return new LanPairOutcome<BridgeConfig>.Failed("no token in response");
            return new LanPairOutcome<BridgeConfig>.Success(
                new BridgeConfig(host, port, token!, fp));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            var changed = LanTls.CertChangeIn(ex);
            return changed is not null
                ? new LanPairOutcome<BridgeConfig>.FingerprintChanged(changed.Presented)
                : new LanPairOutcome<BridgeConfig>.Failed(
                    string.IsNullOrEmpty(ex.Message) ? "network error" : ex.Message);
        }
    }

    /// <summary>
    /// Returns null for a null object, a missing key or a non-string value such as a number.
    /// </summary>
    internal static string? Str(JsonObject? o, string key) =>
        o?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
