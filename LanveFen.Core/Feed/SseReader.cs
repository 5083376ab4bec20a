using System.Text;

namespace LanveFen.Feed;

public sealed record SseEvent(string Event, string Data);

// Декодер SSE по Server-Sent Events (https://html.spec.whatwg.org/multipage/server-sent-events.html):
// пустая строка диспатчит событие, строка, начинающаяся с двоеточия, — комментарий heartbeat.
public sealed class SseReader
{
    private readonly StringBuilder _data = new();
    private string? _event;
    /// <summary>
    /// Tracked apart from _data's length, so a bare "data:" still dispatches an event with empty
    /// Data.
    /// </summary>
    private bool _hasData;

    // Событие без имени означает "message"; кадр без data не диспатчится.
    public SseEvent? Push(string line)
    {
        if (line.Length == 0)
        {
            SseEvent? ev = _hasData ? new SseEvent(_event ?? "message", _data.ToString()) : null;
            // The reset also runs for a frame without data, so an event name never carries over.
            _data.Clear();
            _event = null;
            _hasData = false;
            return ev;
        }

        if (line[0] == ':') return null; // комментарий: keepalive моста, событием не является

        var colon = line.IndexOf(':');
        // A line without a colon is a field with an empty value, so "data" alone adds an empty
        // line.
        var field = colon < 0 ? line : line[..colon];
        var value = colon < 0 ? "" : line[(colon + 1)..];
        // Один ведущий пробел значения поля (после ":") отбрасывается по спецификации, прочие
        // пробелы значения сохраняются как есть.
        if (value.StartsWith(' ')) value = value[1..];

        switch (field)
        {
            case "event":
                _event = value;
                break;
            case "data":
                // Lines "data: a" then "data: b" give "a\nb", with no trailing newline.
                if (_hasData) _data.Append('\n');
                _data.Append(value);
                _hasData = true;
                break;
            // id, retry и неизвестные поля — на прикладную семантику не влияют
        }
        return null;
    }

    public static async Task ReadAsync(Stream stream, Action<SseEvent> onEvent, CancellationToken ct)
    {
        // Disposing the reader also closes the passed stream.
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var sse = new SseReader();
        while (true)
        {
            var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            if (line is null) break;
            var ev = sse.Push(line);
            if (ev is not null) onEvent(ev);
        }
        // EOF без пустой строки: последний кадр не теряем.
        if (sse.Push("") is { } last) onEvent(last);
    }
}
