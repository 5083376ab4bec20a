using Garvora.Device;
using Garvora.Device.Bridge;
using LanveFen.Data;
using LanveFen.Feed;

namespace LanveFen.Screen;

/// <summary>A monitor's rectangle in whole pixels. A plain value the WPF layer fills from its
/// own <c>Screen</c>, so <see cref="DisplayLayout.PickMonitor"/> stays testable without a display.</summary>
public sealed record MonitorInfo(string DeviceName, int X, int Y, int Width, int Height, bool Primary);

/// <summary>
/// The board's look and the decisions that are not pixels: the idle text, the sizes and colours,
/// where the total sits, the transport the dot reports, and which monitor is chosen. The WPF
/// layer only arranges text and reads its own screens.
/// </summary>
public static class DisplayLayout
{
    public const string IdleText = "Garvora";

    /// <summary>The idle text's size.</summary>
    public const double IdleSize = 36;

    /// <summary>The size of a line under the total.</summary>
    public const double LineSize = 26;

    /// <summary>The total's size.</summary>
    public const double TotalSize = 56;

    /// <summary>The corner dot's size.</summary>
    public const double DotSize = 10;

    public const uint Background = 0xFF0B0D12;
    public const uint Foreground = 0xFFFFFFFF;
    public const uint Idle = 0xFF8B91A3;

    public const uint DotLocal = 0xFF34C759;
    public const uint DotCloud = 0xFF5B8CFF;
    public const uint DotNone = 0xFF6B7280;

    /// <summary>The height the sizes above are drawn at; a taller monitor scales by
    /// <c>height / ReferenceHeight</c>, see <see cref="Scale"/>.</summary>
    public const double ReferenceHeight = 600;

    /// <summary>Idle until the first line arrives.</summary>
    public static bool IsIdle(IReadOnlyList<string> lines) => lines.Count == 0;

    /// <summary>The index the total occupies — zero-based, i.e. the last line.</summary>
    public static int TotalIndex(IReadOnlyList<string> lines) => lines.Count - 1;

    /// <summary>Scale at most upwards, only past the reference height: a small monitor keeps the
    /// reference sizes exactly, a taller one is larger.</summary>
    public static double Scale(double height) => height > ReferenceHeight ? height / ReferenceHeight : 1;

    /// <summary>Filled whenever a transport feeds the board; hollow when there is none.</summary>
    public static string Dot(Transport t) => t != Transport.None ? "●" : "○";

    /// <summary>
    /// Every other value, None included, gets DotNone.
    /// </summary>
    public static uint DotColor(Transport t) => t switch
    {
        Transport.Local => DotLocal,
        Transport.Cloud => DotCloud,
        _ => DotNone,
    };

    /// <summary>
    /// The saved monitor if it is still attached; otherwise a non-primary screen; otherwise the
    /// primary. <c>null</c> only for an empty list, so the caller always has something to fill.
    /// </summary>
    public static MonitorInfo? PickMonitor(IReadOnlyList<MonitorInfo> monitors, string? saved)
    {
        if (monitors.Count == 0)
        {
            return null;
        }

        if (saved is not null)
        {
            // Device names are compared ignoring case; a saved name that is no longer attached
            // falls through to the picks below.
            MonitorInfo? named = monitors.FirstOrDefault(m => string.Equals(m.DeviceName, saved, StringComparison.OrdinalIgnoreCase));
            if (named is not null)
            {
                return named;
            }
        }

        // Every monitor is either primary or not, so one of the first two picks always matches;
        // among several secondaries, the first in list order wins.
        return monitors.FirstOrDefault(m => !m.Primary)
            ?? monitors.FirstOrDefault(m => m.Primary)
            ?? monitors[0];
    }
}
