using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanveFen.Feed;

// Кадры строк покупательского дисплея — ОДИН контракт на оба канала доставки: мост (SSE) и
// облако (WebSocket).
public static class DisplayFrames
{
    public const string CustomerDisplay = "customer.display";

    // Событие моста: { "data": { "lines":[...] } }.
    public static IReadOnlyList<string>? FromBridge(string eventName, string data)
    {
        // Other bridge events are rejected before parsing, so their payload is never read.
        if (eventName != CustomerDisplay) return null;
        try
        {
            // A root that isn't an object gives null; a missing "data" or "lines" gives an empty
            // list, so the frame still clears the display.
            return JsonNode.Parse(data) is not JsonObject root
                ? null
                : Lines((root["data"] as JsonObject)?["lines"]);
        }
        catch (JsonException) { return null; }
    }

    // КОНВЕРТ Relay-ответа: { "type":"customer.display", "lines":[...] }.
    public static IReadOnlyList<string>? FromCloud(string text)
    {
        try
        {
            if (JsonNode.Parse(text) is not JsonObject root) return null;
            // "type" must be a JSON string; a number or missing type is rejected without throwing.
            if (root["type"] is not JsonValue type || !type.TryGetValue<string>(out var t) ||
                t != CustomerDisplay) return null;
            return Lines(root["lines"]);
        }
        catch (JsonException) { return null; }
    }

    // Строка могла прийти как JSON null или числом — строка всегда пишется, не опускается.
    private static IReadOnlyList<string> Lines(JsonNode? node) =>
        node is JsonArray arr
            ? arr.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : x?.ToJsonString() ?? "").ToList()
            : new List<string>();
}
