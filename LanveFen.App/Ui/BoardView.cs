/*
 * Draws the customer board from the model's Lines and Transport cells, with sizes from
 * DisplayLayout scaled to the control's height. Render rebuilds the lines and the warning from
 * scratch on each call, so it is safe to call both from DisplayHost on every model change and from
 * SizeChanged. A left click anywhere on the board calls back to open the settings. Colours come as
 * packed ARGB values that Brush unpacks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Garvora.UI.Controls;
using LanveFen.Screen;
using LanveFen.Strings;

namespace LanveFen.App.Ui;

/// <summary>The customer's board, drawn as <see cref="DisplayLayout"/> says: the lines with the total
/// last, the idle text before the first line, the transport dot, and a warning that asks to pair again.</summary>
public sealed class BoardView : UserControl
{
    private readonly DisplayAppModel _model;
    /// <summary>
    /// The three panels share one grid cell and are positioned only by alignment: lines in the
    /// vertical centre, the warning at top centre, the dot at bottom left.
    /// </summary>
    private readonly StackPanel _lines = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(48) };
    private readonly StackPanel _warning = new() { VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(24) };
    private readonly TextBlock _dot = new() { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(16) };

    public BoardView(DisplayAppModel model, Action openSettings)
    {
        _model = model;
        // The background is set once and stays the same for the life of the view.
        Background = Brush(DisplayLayout.Background);
        var grid = new Grid();
        grid.Children.Add(_lines);
        grid.Children.Add(_warning);
        grid.Children.Add(_dot);
        Content = grid;
        MouseLeftButtonUp += (_, _) => openSettings();
        // Resizing changes ActualHeight and so the scale, which is why every size is recomputed.
        SizeChanged += (_, _) => Render();
        this.TestId("cd-board");
    }

    public void Render()
    {
        // Every font size below is multiplied by this factor, which is derived from the current
        // height.
        var scale = DisplayLayout.Scale(ActualHeight);
        var lines = _model.Lines.Value;
        _lines.Children.Clear();
        // The idle text replaces the lines entirely; when it shows, no line or total is drawn.
        if (DisplayLayout.IsIdle(lines))
        {
            _lines.Children.Add(Line(DisplayLayout.IdleText, DisplayLayout.IdleSize * scale, DisplayLayout.Idle, HorizontalAlignment.Center));
        }
        else
        {
            // Only the line at this index is drawn bold at total size; an index outside 0 to
            // Count−1 leaves every line at line size.
            var total = DisplayLayout.TotalIndex(lines);
            for (var i = 0; i < lines.Count; i++)
            {
                var line = Line(lines[i], (i == total ? DisplayLayout.TotalSize : DisplayLayout.LineSize) * scale, DisplayLayout.Foreground, HorizontalAlignment.Left);
                if (i == total) line.FontWeight = FontWeights.Bold;
                _lines.Children.Add(line);
            }
        }

        var transport = _model.Transport.Value;
        // The dot's glyph and colour both depend on the transport value, and its size scales like
        // the text.
        _dot.Text = DisplayLayout.Dot(transport);
        _dot.FontSize = DisplayLayout.DotSize * scale;
        _dot.Foreground = Brush(DisplayLayout.DotColor(transport));

        _warning.Children.Clear();
        // Cert-changed takes precedence when both flags are set; the warning text is 0.7 of line
        // size, so a scaled line size of 60 gives 42.
        if (_model.ShowCertChanged || _model.ShowRejected)
        {
            var text = Line(_model.ShowCertChanged ? DisplayStrings.CertChangedWarning : DisplayStrings.RejectedWarning,
                DisplayLayout.LineSize * scale * 0.7, DisplayLayout.Foreground, HorizontalAlignment.Center);
            _warning.Children.Add(text.TestId("cd-board-warning"));
            // The same Pair again button serves both warnings.
            var again = Kit.Button(DisplayStrings.PairAgain, true, "cd-board-pair-again", _model.RepairBridge);
            again.HorizontalAlignment = HorizontalAlignment.Center;
            again.Margin = new Thickness(0, 8, 0, 0);
            _warning.Children.Add(again);
        }
    }

    /// <summary>
    /// Wrapping lets long lines break onto further rows instead of being clipped.
    /// </summary>
    private static TextBlock Line(string text, double size, uint color, HorizontalAlignment align) => new()
    {
        Text = text, FontSize = size, Foreground = Brush(color), HorizontalAlignment = align, TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Takes each byte from its place in the value: 0xFF102030 gives A 0xFF, R 0x10, G 0x20 and B
    /// 0x30, because the byte cast keeps only the low 8 bits after each shift.
    /// </summary>
    private static SolidColorBrush Brush(uint argb) =>
        new(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
}
