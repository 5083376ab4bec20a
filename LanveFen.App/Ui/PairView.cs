/*
 * Shows a pairing screen where the user enters a bridge host, port and PIN. They can also pick a
 * discovered bridge, skip to cloud, use this PC or go back. Pressing pair sends the trimmed host,
 * a checked port and the PIN to the model. Each change to the model's pair state is queued onto
 * the UI thread and passed to Refresh, which locks the inputs while a pair is busy or waiting for
 * confirmation. An optional suggestion lookup runs in the background, and Dispose cancels it and
 * detaches the state handler.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Garvora.Device.Bridge;
using Garvora.Device.UI;
using LanveFen.Data;
using LanveFen.Strings;
using Garvora.UI.Controls;

namespace LanveFen.App.Ui;

/// <summary>Pair the Display to another device's LAN bridge (or drop back to cloud).</summary>
public sealed class PairView : System.Windows.Controls.UserControl, IDisposable
{
    private readonly DisplayAppModel _model;
    private readonly TextBox _host;
    private readonly TextBox _port;
    private readonly PasswordBox _pin;
    private readonly LanPairStatus _status;
    private readonly Button _action;
    private readonly List<Button> _lockable = new();
    /// <summary>
    /// Kept as a field so Dispose can remove the same delegate instance it added to State.Changed.
    /// </summary>
    private readonly Action<LanPairState>? _onPair;
    private readonly LanBridgeSuggestions _suggestions;
    /// <summary>
    /// Cancelled in Dispose so a suggestion lookup still running stops and its results are dropped.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public PairView(DisplayAppModel model, Func<CancellationToken, Task<IReadOnlyList<LanBridgeSuggestion>>>? suggest = null)
    {
        _model = model;
        var bridge = model.Setup.Value.Bridge;

        var stack = new StackPanel();
        stack.Children.Add(Kit.Text(DisplayStrings.PairTitle, "Garvora.Text.Headline"));
        stack.Children.Add(Kit.Text(DisplayStrings.PairHint, "Garvora.Text.Body", 8));

        _host = Field(DisplayStrings.BridgeHostLabel, bridge?.Host ?? "", "cd-bridge-host");
        _port = Field(DisplayStrings.BridgePortLabel, (bridge?.Port ?? DisplayPrefs.DefaultBridgePort).ToString(CultureInfo.InvariantCulture), "cd-bridge-port");
        // Typed text with any character that is not an ASCII digit is marked handled, so it never
        // reaches the box.
        _port.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsAsciiDigit);
        _pin = new PasswordBox { MaxLength = 6, MinHeight = 36, Margin = new Thickness(0, 4, 0, 0) }.TestId("cd-bridge-pin");
        AutomationProperties.SetName(_pin, DisplayStrings.PinLabel);
        _pin.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsAsciiDigit);

        // Choosing a suggestion only fills the host box, and the host's TextChanged handler then
        // runs Refresh.
        _suggestions = new LanBridgeSuggestions("cd-bridge", b => _host.Text = b.Host) { Margin = new Thickness(0, 16, 0, 0) };
        stack.Children.Add(_suggestions);

        stack.Children.Add(Kit.Label(DisplayStrings.BridgeHostLabel, topSpacing: 20));
        stack.Children.Add(_host);
        var grid = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var portCol = new StackPanel(); portCol.Children.Add(Kit.Label(DisplayStrings.BridgePortLabel)); portCol.Children.Add(_port);
        var pinCol = new StackPanel(); pinCol.Children.Add(Kit.Label(DisplayStrings.PinLabel)); pinCol.Children.Add(_pin);
        Grid.SetColumn(pinCol, 2);
        grid.Children.Add(portCol);
        grid.Children.Add(pinCol);
        stack.Children.Add(grid);

        // The status control reports whether the user says the fingerprint matches, and the model
        // decides what to do with that answer.
        _status = new LanPairStatus("cd-bridge", matches => _model.ConfirmBridgeFingerprint(matches)) { Margin = new Thickness(0, 12, 0, 0) };
        stack.Children.Add(_status);

        _action = Kit.Button(DisplayStrings.PairAction, true, "cd-bridge-pair", Pair);
        _action.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        _action.MinHeight = 48;
        _action.Margin = new Thickness(0, 20, 0, 0);
        _action.IsDefault = true;
        stack.Children.Add(_action);

        // Lock adds the button to _lockable, so Refresh disables it along with the inputs while a
        // pair is in progress.
        var skip = Lock(Kit.TextButton(DisplayStrings.UseCloudOnly, "cd-bridge-skip", _model.SkipBridgePairing));
        skip.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(skip);

        var thisPc = Lock(Kit.Button(DisplayStrings.UseThisPc, false, "cd-bridge-this-pc", _model.UseThisPc));
        thisPc.Margin = new Thickness(0, 20, 0, 0);
        thisPc.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        AutomationProperties.SetHelpText(thisPc, DisplayStrings.UseThisPcHint);
        stack.Children.Add(thisPc);
        stack.Children.Add(Kit.Caption(DisplayStrings.UseThisPcHint, 4));

        if (_model.CanCancelPair) { var back = Kit.TextButton(DisplayStrings.Back, "cd-bridge-cancel", _model.CancelPair); back.Margin = new Thickness(0, 12, 0, 0); stack.Children.Add(back); }

        Content = Kit.Centered(stack, 440);
        this.TestId("cd-pair-screen");

        _host.TextChanged += (_, _) => Refresh(_model.Pair.State.Value);
        _pin.PasswordChanged += (_, _) => Refresh(_model.Pair.State.Value);
        // State.Changed is not assumed to fire on the UI thread, so Refresh is queued through the
        // Dispatcher before it touches any control.
        _onPair = s => Dispatcher.BeginInvoke(new Action(() => Refresh(s)));
        _model.Pair.State.Changed += _onPair;
        // An empty host gets focus first; otherwise focus goes to the PIN, since a host is already
        // filled in.
        Loaded += (_, _) => (_host.Text.Length == 0 ? (UIElement)_host : _pin).Focus();
        // Sets the enabled state for the current pair state before any event has fired.
        Refresh(_model.Pair.State.Value);

        // Started without awaiting, so the constructor returns at once and the list fills in
        // later.
        if (suggest is not null) _ = LoadSuggestionsAsync(suggest);
    }

    private async Task LoadSuggestionsAsync(Func<CancellationToken, Task<IReadOnlyList<LanBridgeSuggestion>>> suggest)
    {
        IReadOnlyList<LanBridgeSuggestion>? items;
        try { items = await suggest(_cts.Token); }
        catch (OperationCanceledException) { return; }
        // A lookup that returns null, or one that finishes after Dispose, leaves the screen
        // unchanged.
        if (items is null || _cts.IsCancellationRequested) return;
        await Dispatcher.InvokeAsync(() =>
        {
            _suggestions.Render(items);
            // Fills the host only when there is exactly one suggestion and the user has typed
            // nothing, so typed text is never overwritten.
            if (items.Count == 1 && _host.Text.Trim().Length == 0) _host.Text = items[0].Host;
            Refresh(_model.Pair.State.Value);
        });
    }

    private Button Lock(Button b) { _lockable.Add(b); return b; }

    private static TextBox Field(string label, string value, string testId)
    {
        var box = new TextBox { Text = value, MinHeight = 36, Margin = new Thickness(0, 4, 0, 0) };
        box.VerticalContentAlignment = VerticalAlignment.Center;
        box.TestId(testId);
        AutomationProperties.SetName(box, label);
        return box;
    }

    private void Pair()
    {
        // Returns early when the pair button is disabled, so nothing is sent while locked or while
        // input is incomplete.
        if (!_action.IsEnabled) return;
        // A port that cannot be parsed or falls outside 1–65535 uses the default port; "70000" and
        // "" both give DisplayPrefs.DefaultBridgePort.
        var port = int.TryParse(_port.Text, out var p) && p is > 0 and < 65536 ? p : DisplayPrefs.DefaultBridgePort;
        _model.PairBridge(_host.Text.Trim(), port, _pin.Password);
    }

    private void Refresh(LanPairState s)
    {
        var locked = s.Busy || s.Confirm is not null;
        _host.IsEnabled = _port.IsEnabled = _pin.IsEnabled = !locked;
        // Needs a host that is not blank and a PIN of 4 to 6 digits: host "  " or PIN "123" keeps
        // the button disabled, while "1234" enables it.
        _action.IsEnabled = !locked && _host.Text.Trim().Length > 0 && _pin.Password.Length is >= 4 and <= 6;
        _action.Content = s.Busy ? DisplayStrings.Pairing : DisplayStrings.PairAction;
        foreach (var b in _lockable) b.IsEnabled = !locked;
        _suggestions.SetEnabled(!locked);
        _status.Render(s);
    }

    public void Dispose()
    {
        // Detaches the handler first so no Refresh is queued after disposal, then cancels the
        // lookup before the token source is disposed.
        if (_onPair is not null) _model.Pair.State.Changed -= _onPair;
        _cts.Cancel();
        _cts.Dispose();
    }
}
