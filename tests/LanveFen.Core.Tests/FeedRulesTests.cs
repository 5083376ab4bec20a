using System.Text;
using LanveFen.Feed;
using LanveFen.Screen;

namespace LanveFen.Tests;

public class FeedRulesTests
{
    private static async Task<List<SseEvent>> Read(string text)
    {
        var events = new List<SseEvent>();
        await SseReader.ReadAsync(new MemoryStream(Encoding.UTF8.GetBytes(text)), events.Add, default);
        return events;
    }

    [Fact]
    public async Task SseReader_joins_data_lines_skips_comments_names_unnamed_events_and_keeps_the_last_frame()
    {
        // The input has no closing blank line, yet "last" still arrives. The id-only frame has no
        // data, so it yields nothing. Only one space after "data:" is stripped.
        var events = await Read(": keepalive\nevent: customer.display\ndata: a\ndata:  b\n\nid: 7\n\ndata: x\n\nevent: e\ndata: last");

        Assert.Equal(
            [new SseEvent("customer.display", "a\n b"), new SseEvent("message", "x"), new SseEvent("e", "last")],
            events);
    }

    [Fact]
    public void DisplayFrames_read_both_envelopes_and_refuse_other_types()
    {
        // Numbers come back as text and null as an empty string.
        Assert.Equal(["Tea", "2", "", "Total 4"],
            DisplayFrames.FromBridge("customer.display", """{"data":{"lines":["Tea",2,null,"Total 4"]}}"""));
        Assert.Null(DisplayFrames.FromBridge("message", """{"data":{"lines":["Tea"]}}"""));
        Assert.Null(DisplayFrames.FromBridge("customer.display", "not json"));

        Assert.Equal(["Tea"], DisplayFrames.FromCloud("""{"type":"customer.display","lines":["Tea"]}"""));
        Assert.Null(DisplayFrames.FromCloud("""{"type":"other","lines":["Tea"]}"""));
        // A matching type with no lines gives an empty list, not null.
        Assert.Empty(DisplayFrames.FromCloud("""{"type":"customer.display"}""")!);
    }

    [Fact]
    public void DisplayLayout_prefers_the_saved_then_a_secondary_then_the_primary_monitor_and_scales_only_up()
    {
        var primary = new MonitorInfo(@"\\.\DISPLAY1", 0, 0, 1920, 1080, true);
        var second = new MonitorInfo(@"\\.\DISPLAY2", 1920, 0, 800, 480, false);

        // The saved name matches case-insensitively.
        Assert.Same(primary, DisplayLayout.PickMonitor([primary, second], @"\\.\display1"));
        Assert.Same(second, DisplayLayout.PickMonitor([primary, second], @"\\.\DISPLAY9"));
        Assert.Same(primary, DisplayLayout.PickMonitor([primary], null));
        Assert.Null(DisplayLayout.PickMonitor([], null));

        // Small screens stay at 1 rather than shrinking.
        Assert.Equal(1, DisplayLayout.Scale(480));
        Assert.Equal(1.8, DisplayLayout.Scale(1080), 3);
    }
}
