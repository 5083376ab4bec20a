/*
 * Builds a fixed-width, right-aligned settings column inside a scroll viewer and rebuilds it from
 * scratch on each Render call, using the model's setup, prefs, transport and feed problem. Monitor
 * and fullscreen changes write into the model's prefs and then invoke the placement callback. The
 * repair and sign-out buttons call the close callback first and then act on the model. The
 * autostart switch is created disabled and unchecked, then filled in asynchronously from the
 * platform; toggling it writes through the platform and re-renders.
 */
using System.Windows.Automation;
using System.Windows.Controls;
using LanveFen.App.Platform;
using LanveFen.Data;
using LanveFen.Screen;
using LanveFen.Strings;
using Garvora.UI.Controls;

namespace LanveFen.App.Ui;

/// <summary>The fullscreen overlay's settings panel: location (read-only), feed source,
/// display prefs, flow actions.</summary>
public sealed class SettingsPanel : System.Windows.Controls.UserControl
{
    private readonly DisplayAppModel _model;
    private readonly System.Func<bool> _cloudAvailable;
    private readonly System.Action _close;
    private readonly System.Action _placementChanged;
    private readonly StackPanel _col = new();
    /// <summary>
    /// Set only while Build runs inside Render; the monitor combo's selection handler returns early
    /// while it is true.
    /// </summary>
    private bool _rendering;

    public SettingsPanel(DisplayAppModel model, System.Func<bool> cloudAvailable, System.Action close, System.Action placementChanged)
    {
        _model = model;
        _cloudAvailable = cloudAvailable;
        _close = close;
        _placementChanged = placementChanged;
        Width = 420;
        HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        Padding = new System.Windows.Thickness(24);
        SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        Content = new ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Content = _col };
        this.TestId("cd-settings");
        AutomationProperties.SetName(this, DisplayStrings.Settings);
    }

    /// <summary>
    /// The try/finally clears the flag even if Build throws, so later selection changes are not
    /// ignored for good. SetAutostartAsync also calls this after a change.
    /// </summary>
    public void Render()
    {
        _rendering = true;
        try { Build(); } finally { _rendering = false; }
    }

    private void Build()
    {
        var ui = _model.Setup.Value;
        var prefs = _model.Prefs;
        // Each Render replaces the whole column rather than appending. Controls and handlers from
        // the previous render are dropped.
        _col.Children.Clear();
        _col.Children.Add(Kit.Text(DisplayStrings.AppTitle, "Garvora.Text.Headline"));
        if (ui.Location is { } location)
        {
            _col.Children.Add(Kit.Text(location.Name, "Garvora.Text.Title", space: 4));
        }

        _col.Children.Add(Kit.Label(DisplayStrings.SourceLabel));
        // Lan shows host:port only when a bridge is set; Lan with a null bridge falls to the
        // default arm and is shown as Cloud. For example, host h and port 8080 give "h:8080".
        _col.Children.Add(Kit.Text(ui.Source switch
        {
            DisplaySource.Lan when ui.Bridge is { } bridge => DisplayStrings.SourceLan($"{bridge.Host}:{bridge.Port}"),
            DisplaySource.ThisPc => DisplayStrings.SourceThisPc,
            _ => DisplayStrings.SourceCloud,
        }));
        _col.Children.Add(Kit.Caption(_model.Transport.Value switch
        {
            LanveFen.Feed.Transport.Local => DisplayStrings.TransportLocal,
            LanveFen.Feed.Transport.Cloud => DisplayStrings.TransportCloud,
            _ => DisplayStrings.TransportNone,
        }, space: 2));
        // The get-bridge prompt appears only when the source is ThisPc and the feed reports
        // NoLocalBridge.
        if (ui.Source is DisplaySource.ThisPc)
        {
            if (_model.FeedProblem.Value == LanveFen.Feed.BridgeFeedProblem.NoLocalBridge)
            {
                _col.Children.Add(Kit.Text(DisplayStrings.NoLocalBridge, "Garvora.Text.Body", 8));
                var getBridge = Kit.Button(DisplayStrings.GetBridge, false, "cd-settings-get-bridge", OpenBridgeInStore);
                getBridge.Margin = new System.Windows.Thickness(0, 8, 0, 0);
                _col.Children.Add(getBridge);
            }
        }

        // Hint when Cloud would apply but isn't available.
        if (!_cloudAvailable() && ui.Source is not (DisplaySource.Lan or DisplaySource.ThisPc))
        {
            _col.Children.Add(Kit.Text(DisplayStrings.CloudYcOff, "Garvora.Text.Body", 8));
        }

        _col.Children.Add(Kit.Label(DisplayStrings.MonitorLabel));
        var monitors = ScreenPlatform.Monitors();
        // The result can be null; then no item is selected in the combo.
        var chosen = DisplayLayout.PickMonitor(monitors, prefs.Monitor);
        var combo = new ComboBox { MinHeight = 36, Margin = new System.Windows.Thickness(0, 4, 0, 0) }.TestId("cd-settings-monitor");
        AutomationProperties.SetName(combo, DisplayStrings.MonitorLabel);
        for (var i = 0; i < monitors.Count; i++)
        {
            var monitor = monitors[i];
            // The number is 1-based. For example, the third entry (i = 2) for a primary 1920×1080
            // monitor reads "3. 1920×1080 (…)", with the primary marker in the brackets.
            var item = $"{i + 1}. {monitor.Width}×{monitor.Height}{(monitor.Primary ? " (" + DisplayStrings.MonitorPrimary + ")" : "")}";
            // The Tag holds the device name, so the handler stores a name rather than a list
            // position.
            _ = combo.Items.Add(new ComboBoxItem { Content = item, Tag = monitor.DeviceName });
            // When several monitors share the chosen device name, the last match wins.
            if (chosen is not null && monitor.DeviceName == chosen.DeviceName) { combo.SelectedIndex = i; }
        }

        combo.SelectionChanged += delegate
        {
            // Ignores changes during a render and any item that lacks a string tag.
            if (_rendering || combo.SelectedItem is not ComboBoxItem item || item.Tag is not string name) { return; }
            prefs.Monitor = name;
            _placementChanged();
        };
        _col.Children.Add(combo);

        _col.Children.Add(Kit.Switch(DisplayStrings.Fullscreen, null, prefs.Fullscreen, "cd-settings-fullscreen", delegate (bool on)
        {
            prefs.Fullscreen = on;
            _placementChanged();
        }));
        // Starts unchecked and disabled, so the user cannot toggle it before the real state is
        // known.
        var autostart = Kit.Switch(DisplayStrings.Autostart, null, false, "cd-settings-autostart", delegate (bool on) { _ = SetAutostartAsync(on); });
        autostart.IsEnabled = false;
        _col.Children.Add(autostart);
        // Not awaited. When the state arrives, the switch is checked to match and enabled only if
        // the platform allows changes.
        _ = LoadAutostartAsync(autostart);

        var repair = Kit.Button(DisplayStrings.RepairBridge, testId: "cd-settings-repair", onClick: delegate
        {
            // The panel is closed before the bridge is forgotten. Sign-out below uses the same
            // order.
            _close();
            _model.ForgetBridge();
        });
        repair.Margin = new System.Windows.Thickness(0, 24, 0, 0);
        _col.Children.Add(repair);

        var signOut = Kit.Button(DisplayStrings.SignOut, testId: "cd-settings-sign-out", onClick: delegate
        {
            _close();
            _ = _model.SignOutAsync();
        });
        signOut.Margin = new System.Windows.Thickness(0, 8, 0, 0);
        _col.Children.Add(signOut);

        var close = Kit.Button(DisplayStrings.Close, primary: true, testId: "cd-settings-close", onClick: _close);
        close.Margin = new System.Windows.Thickness(0, 24, 0, 0);
        // IsCancel lets the Escape key activate this button.
        close.IsCancel = true;
        _col.Children.Add(close);
        _col.Children.Add(Kit.Caption(DisplayStrings.SettingsHint, space: 16));
        _col.Children.Add(Kit.Caption("LanveFen " + DisplayHost.AppVersion(), space: 4));
    }

    /// <summary>
    /// Works on the box passed in rather than a field, so each render's switch is updated on its
    /// own.
    /// </summary>
    private static async System.Threading.Tasks.Task LoadAutostartAsync(CheckBox box)
    {
        var state = await ScreenPlatform.GetAutostartAsync();
        box.IsChecked = state.Enabled;
        box.IsEnabled = state.CanChange;
    }

    /// <summary>
    /// Re-rendering afterwards creates a fresh switch, which reloads the state from the platform
    /// instead of trusting the requested value.
    /// </summary>
    private async System.Threading.Tasks.Task SetAutostartAsync(bool on)
    {
        await ScreenPlatform.SetAutostartAsync(on);
        Render();
    }

    private static void OpenBridgeInStore()
    {
        // Only Win32Exception and InvalidOperationException trigger the web fallback; any other
        // exception propagates.
        try
        {
            // UseShellExecute hands the URI to the shell. The using statement disposes the
            // returned Process handle, which may be null.
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-windows-store://pdp/?productid=STORE_PRODUCT_ID") { UseShellExecute = true });
        }
        catch (System.Exception exception) when (exception is System.ComponentModel.Win32Exception or System.InvalidOperationException)
        {
            // No Store handler: open the web listing instead.
            Garvora.Auth.UI.SystemBrowser.Open("https://apps.microsoft.com/detail/STORE_PRODUCT_ID");
        }
    }
}
