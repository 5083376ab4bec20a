/*
 * Builds the display's services once in the constructor and hands them to DisplayAppModel:
 * preferences and secrets under the user's local app-data folder, folder-backed storage, sign-in,
 * and the LAN, cloud and pairing clients. Six model cells trigger Redraw, which queues Draw on the
 * UI thread. Draw replaces the whole view only when the model's Screen value changes; otherwise it
 * re-renders the board or the location list in place. The settings panel stays in the root grid
 * above whichever view is shown, collapsed until a key or a click on the board opens it. Place
 * fits the window to the chosen monitor.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Garvora.Auth;
using Garvora.Core.Platform;
using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Device.Bridge;
using Garvora.UI.Controls;
using LanveFen.App.Platform;
using LanveFen.App.Ui;
using LanveFen.Bridge;
using LanveFen.Data;
using LanveFen.Feed;
using LanveFen.Screen;
using LanveFen.Strings;

namespace LanveFen.App;

/// <summary>The main window: creates the display's parts once, sets them going and draws
/// <see cref="DisplayAppModel.Screen"/>, with the settings as an overlay on the board.</summary>
public sealed class DisplayHost : Window
{
    /// <summary>The cloud relay's WebSocket URL; the cloud route is on only when it is set.</summary>
    private static readonly string? RelayUrl = Setting("LANVEFEN_RELAY_URL");

    /// <summary>
    /// The single model that every view and the settings panel read; it is built in the constructor
    /// and lives as long as the window.
    /// </summary>
    private readonly DisplayAppModel _model;
    private readonly AuthServices _auth;
    private readonly SettingsPanel _settings;
    /// <summary>
    /// The window's only content: it holds the current view and, added after it, the settings
    /// overlay.
    /// </summary>
    private readonly System.Windows.Controls.Grid _root = new();
    /// <summary>
    /// The view built for _shown; it is disposed when replaced if it implements IDisposable.
    /// </summary>
    private UIElement? _view;
    /// <summary>
    /// The screen that _view was built for; it is null until the first Draw, so that Draw always
    /// builds a view.
    /// </summary>
    private DisplayScreen? _shown;

    public DisplayHost()
    {
        // This folder holds the prefs, the secrets file and the auth session, and it is the
        // default for the cloud folder.
        var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanveFen");
        var prefs = new DisplayPrefs(dir, new FileSecretStore(System.IO.Path.Combine(dir, "secrets")));
        // LANVEFEN_CLOUD_DIR overrides the storage folder; Setting treats an empty value as unset.
        var storage = new FolderS3Storage(Setting("LANVEFEN_CLOUD_DIR") ?? System.IO.Path.Combine(dir, "cloud"));
        _auth = new AuthServices(storage, new Brand("lanvefen"), dir);
        // The same watch goes to the SSE client and to the model, so both use one point for
        // reporting certificate changes.
        var watch = new LanCertWatch();
        var sse = new BridgeSseClient(watch: watch);
        // RelayUrl is static readonly, so both delegates give the same answer for the life of the
        // process.
        var cloud = new CustomerMonitorClient(_auth, () => RelayUrl!, () => RelayUrl is not null);
        var pairing = new BridgePairingClient();
        // The pairing delegate adds this install's id and the machine name to every pair request
        // made from the Pair view.
        _model = new DisplayAppModel(new DisplayAuth(_auth), new LocationsRepository(storage, _auth, _auth), prefs,
            new DisplayConnectionManager(sse, cloud),
            (host, port, pin, fp) => pairing.PairAsync(host, port, pin, fp, prefs.InstallId(), Environment.MachineName),
            sse.Problem, watch: watch);

        // The panel starts collapsed and receives CloseSettings and Place as callbacks.
        _settings = new SettingsPanel(_model, () => RelayUrl is not null, CloseSettings, Place) { Visibility = Visibility.Collapsed };
        Title = DisplayStrings.AppTitle;
        Content = _root;

        // The event values are ignored because Draw reads the model afresh; BeginInvoke keeps a
        // change raised off the UI thread from touching controls directly.
        _model.Auth.Changed += _ => Redraw();
        _model.Setup.Changed += _ => Redraw();
        _model.Pair.State.Changed += _ => Redraw();
        _model.Transport.Changed += _ => Redraw();
        _model.Lines.Changed += _ => Redraw();
        _model.FeedProblem.Changed += _ => Redraw();
        // Any key asks to open the settings, and OpenSettings ignores the request unless the board
        // is shown and the panel is closed.
        KeyDown += (_, _) => OpenSettings();
        // SourceInitialized is raised once the native window exists, so placement happens before
        // the window is first shown.
        SourceInitialized += (_, _) => Place();
        Loaded += async (_, _) =>
        {
            // Draw runs before InitAsync, so a view is on screen while initialisation is awaited.
            Draw();
            await _model.InitAsync();
        };
        // Disposal is started but not awaited, because the window is already closed.
        Closed += (_, _) => _ = _model.DisposeAsync();
    }

    /// <summary>
    /// Formats the assembly version as three parts, for example 1.4.2, and gives "0.0.0" when no
    /// version is set.
    /// </summary>
    public static string AppVersion() => typeof(DisplayHost).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Returns null both for a missing variable and for an empty one, so callers only need to test
    /// for null.
    /// </summary>
    private static string? Setting(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : null;

    private void Redraw() => Dispatcher.BeginInvoke(Draw);

    private void Draw()
    {
        var screen = _model.Screen;
        // Compares screens rather than views, so a redraw on the same screen keeps its controls
        // and their state.
        if (screen != _shown)
        {
            (_view as IDisposable)?.Dispose();
            _shown = screen;
            // Every screen value not listed here, Board included, gets a BoardView.
            _view = screen switch
            {
                DisplayScreen.Loading => Kit.Centered(Kit.Text(DisplayStrings.Loading, "Garvora.Text.Title"), 400),
                DisplayScreen.SignIn => new SignInHost(_auth, () => _model.SignedInAsync()),
                DisplayScreen.Locations => new LocationsView(_model),
                DisplayScreen.Pair => new PairView(_model),
                _ => new BoardView(_model, OpenSettings),
            };
            // Closing the settings on a screen change keeps the overlay from carrying over and
            // returns keyboard focus to the window.
            CloseSettings();
            // The order matters: the settings are added after the view, so they draw on top of it.
            _root.Children.Clear();
            _root.Children.Add(_view);
            _root.Children.Add(_settings);
        }

        // Board and location views rebuild their content from the model here, both after being
        // created and on every later redraw.
        if (_view is BoardView board) board.Render();
        else if (_view is LocationsView locations) locations.Render();
    }

    private void OpenSettings()
    {
        // Opening the settings off the board, or opening them twice, does nothing, so a stray key
        // on a sign-in or pairing screen is harmless.
        if (_shown != DisplayScreen.Board || _settings.IsVisible) return;
        // The panel is rendered before it becomes visible, so it never shows stale values.
        _settings.Render();
        _settings.Visibility = Visibility.Visible;
    }

    private void CloseSettings()
    {
        _settings.Visibility = Visibility.Collapsed;
        // Focus goes back to the window so that the next key press reaches its KeyDown handler.
        Keyboard.Focus(this);
    }

    /// <summary>Onto the chosen monitor, fullscreen or not as the prefs say.</summary>
    private void Place()
    {
        // The window is restored first so the bounds below apply to a normal window; it is
        // maximised only at the end, and then on that monitor.
        WindowState = WindowState.Normal;
        // When no monitor is picked, the current bounds stay as they are.
        if (DisplayLayout.PickMonitor(ScreenPlatform.Monitors(), _model.Prefs.Monitor) is { } m)
        {
            // Monitor bounds are in pixels, but WPF positions windows in device-independent units:
            // a monitor 3840 px wide at a DpiScaleX of 1.5 gives a Width of 2560.
            var dpi = VisualTreeHelper.GetDpi(this);
            Left = m.X / dpi.DpiScaleX;
            Top = m.Y / dpi.DpiScaleY;
            Width = m.Width / dpi.DpiScaleX;
            Height = m.Height / dpi.DpiScaleY;
        }

        var fullscreen = _model.Prefs.Fullscreen;
        // Fullscreen means no border, no resizing and a maximised window; otherwise the window has
        // a normal resizable border at the monitor's bounds.
        WindowStyle = fullscreen ? WindowStyle.None : WindowStyle.SingleBorderWindow;
        ResizeMode = fullscreen ? ResizeMode.NoResize : ResizeMode.CanResize;
        WindowState = fullscreen ? WindowState.Maximized : WindowState.Normal;
    }
}
