/*
 * Finds a bridge on this machine by requesting /health on consecutive ports and returning the
 * first whose JSON names the expected service, or null if none does.
 */
namespace LanveFen.Bridge;

using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class LocalBridgeProbe
{
    public const int FirstPort = 9100;
    public const int Ports = 10;

    public static async Task<int?> FindAsync(
        int timeoutMs = 600, CancellationToken ct = default,
        string host = "127.0.0.1", int firstPort = FirstPort, int ports = Ports)
    {
        // The proxy is bypassed; with the defaults, connecting gives up after 600 ms and a whole
        // request after 1200 ms.
        using var http = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromMilliseconds(timeoutMs),
        })
        { Timeout = TimeSpan.FromMilliseconds(timeoutMs * 2) };

        // The defaults scan ports 9100 to 9109 inclusive.
        for (var port = firstPort; port < firstPort + ports; port++)
        {
            try
            {
                var health = await http.GetStringAsync($"http://{host}:{port}/health", ct)
                    .ConfigureAwait(false);
                if (IsBridge(health)) return port;
            }
            catch (Exception ex) when (
                ex is HttpRequestException or TaskCanceledException or IOException)
            {
                // A failing port is skipped, but a cancelled caller token stops the scan here.
                ct.ThrowIfCancellationRequested();
            }
        }
        return null;
    }

    internal static bool IsBridge(string? health)
    {
        try
        {
            // Null, invalid JSON or a non-object body all give false.
            return JsonNode.Parse(health ?? "") is JsonObject o &&
                   BridgePairingClient.Str(o, "service") == "garvora-hardware-bridge";
        }
        catch (JsonException) { return false; }
    }
}
