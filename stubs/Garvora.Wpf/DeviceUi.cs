// Stand-in for the maker's device UI (Garvora.Device.UI): the pairing status and bridge suggestions, plain WPF.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Garvora.Device.Bridge;
using Garvora.UI.Controls;

namespace Garvora.Device.Bridge
{
    /// <summary>A bridge seen on the LAN.</summary>
    public sealed record LanBridgeSuggestion(string Host);
}

namespace Garvora.Device.UI
{
    /// <summary>Renders a <see cref="LanPairState"/>: busy, the failure, the code to compare, a changed certificate.</summary>
    public sealed class LanPairStatus(string testIdPrefix, Action<bool> onConfirm) : StackPanel
    {
        public void Render(LanPairState s)
        {
            Children.Clear();
            if (s.Busy) Children.Add(Kit.Caption("Pairing…"));
            if (s.Error is { } error) Children.Add(Warning(error, "error"));
            if (s.CertChanged is { } presented)
                Children.Add(Warning($"The bridge's certificate changed ({LanPairFlow<object>.Code(presented)}). Pair it again.", "cert-changed"));
            if (s.Confirm is { } code)
            {
                Children.Add(Kit.Text("Does the bridge's screen show this code?", space: 8));
                Children.Add(Kit.Text(code, "Garvora.Text.Title").TestId(testIdPrefix + "-code"));
                var answers = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
                answers.Children.Add(Kit.Button("It matches", true, testIdPrefix + "-code-matches", () => onConfirm(true)));
                var differs = Kit.Button("It doesn't match", false, testIdPrefix + "-code-differs", () => onConfirm(false));
                differs.Margin = new Thickness(8, 0, 0, 0);
                answers.Children.Add(differs);
                Children.Add(answers);
            }
        }

        private TextBlock Warning(string text, string id)
        {
            var block = Kit.Text(text, space: 8).TestId($"{testIdPrefix}-{id}");
            block.Foreground = Brushes.Firebrick;
            return block;
        }
    }

    /// <summary>Bridges seen on the LAN as buttons; a click picks one.</summary>
    public sealed class LanBridgeSuggestions(string testIdPrefix, Action<LanBridgeSuggestion> onPick) : WrapPanel
    {
        public void Render(IReadOnlyList<LanBridgeSuggestion> items)
        {
            Children.Clear();
            foreach (var item in items)
            {
                var button = Kit.Button(item.Host, false, $"{testIdPrefix}-suggestion", () => onPick(item));
                button.Margin = new Thickness(0, 0, 8, 8);
                Children.Add(button);
            }
        }

        public void SetEnabled(bool enabled) => IsEnabled = enabled;
    }
}
