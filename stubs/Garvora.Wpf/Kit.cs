// Stand-in for the maker's WPF UI kit (Garvora.UI.Controls): plain WPF controls with the kit's
// signatures, and the theme's named styles and brushes in one resource dictionary.
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Garvora.UI.Controls;

public static class Kit
{
    public static TextBlock Text(string text, string style = "Garvora.Text.Body", double space = 0)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, space, 0, 0) };
        block.SetResourceReference(FrameworkElement.StyleProperty, style);
        return block;
    }

    public static TextBlock Label(string text, double topSpacing = 16)
    {
        var label = Text(text, space: topSpacing);
        label.FontWeight = FontWeights.SemiBold;
        return label;
    }

    public static TextBlock Caption(string text, double space = 0)
    {
        var caption = Text(text, space: space);
        caption.FontSize = 12;
        caption.Opacity = 0.7;
        return caption;
    }

    public static Button Button(string text, bool primary = false, string? testId = null, Action? onClick = null)
    {
        var button = new Button { Content = text, Padding = new Thickness(16, 8, 16, 8), MinHeight = 36 };
        if (primary) button.FontWeight = FontWeights.Bold;
        if (testId is not null) button.TestId(testId);
        button.Click += (_, _) => onClick?.Invoke();
        return button;
    }

    public static Button TextButton(string text, string testId, Action onClick)
    {
        var button = Button(text, false, testId, onClick);
        button.Background = Brushes.Transparent;
        button.BorderThickness = new Thickness(0);
        button.HorizontalAlignment = HorizontalAlignment.Left;
        return button;
    }

    /// <summary>A CheckBox that calls back with its state when the user toggles it.</summary>
    public static CheckBox Switch(string label, string? description, bool isOn, string testId, Action<bool> onChanged)
    {
        var box = new CheckBox { Content = label, IsChecked = isOn, ToolTip = description, Margin = new Thickness(0, 12, 0, 0) }.TestId(testId);
        box.Click += (_, _) => onChanged(box.IsChecked == true);
        return box;
    }

    public static FrameworkElement Centered(UIElement content, double maxWidth) => new ScrollViewer
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Content = new Border
        {
            Child = content, MaxWidth = maxWidth, Margin = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        },
    };

    /// <summary>Sets the AutomationId that UI tests find the element by.</summary>
    public static T TestId<T>(this T element, string id) where T : DependencyObject
    {
        AutomationProperties.SetAutomationId(element, id);
        return element;
    }
}

/// <summary>The kit's named styles and brushes; the app merges it into its resources.</summary>
public sealed class GarvoraTheme : ResourceDictionary
{
    public GarvoraTheme()
    {
        Add("Garvora.Text.Headline", TextStyle(28, FontWeights.SemiBold));
        Add("Garvora.Text.Title", TextStyle(20, FontWeights.SemiBold));
        Add("Garvora.Text.Body", TextStyle(14, FontWeights.Normal));
        Add("Garvora.Brand.Surface.Brush", new SolidColorBrush(Color.FromRgb(0xF4, 0xF5, 0xF7)));
    }

    private static Style TextStyle(double size, FontWeight weight) => new(typeof(TextBlock))
    {
        Setters = { new Setter(TextBlock.FontSizeProperty, size), new Setter(TextBlock.FontWeightProperty, weight) },
    };
}
