using Garvora.Core.Staff;
using Garvora.Device;
using Garvora.Device.Bridge;
using LanveFen.Data;
using LanveFen.Feed;

namespace LanveFen;

/// <summary>
/// Wires the display feed to the shared pairing logic, holds the setup state cells and decides
/// what to draw. No platform UI and no I/O of its own — the app binds <see cref="Auth"/>,
/// <see cref="Setup"/> and the feed state cells, and turns its input into calls here.
/// </summary>
public sealed class DisplayAppModel : IAsyncDisposable
{
    private readonly IDisplayAuth _auth;
    private readonly ILocationsSource _locations;
    private readonly DisplayPrefs _prefs;
    private readonly DisplayConnectionManager _connection;
    private readonly StateCell<BridgeFeedProblem?> _problem;

    /// <param name="probe">Boot probe of a saved bridge; the shared no-op default is there for tests.</param>
    /// <param name="feedProblem">One cell so both screens and both tabs see the same feed failure.</param>
    public DisplayAppModel(
        IDisplayAuth auth,
        ILocationsSource locations,
        DisplayPrefs prefs,
        DisplayConnectionManager connection,
        Func<string, int, string, string, Task<LanPairOutcome<BridgeConfig>>> pairer,
        StateCell<BridgeFeedProblem?>? feedProblem = null,
        Func<string, int, Task<LanProbe>>? probe = null,
        LanCertWatch? watch = null)
    {
        _auth = auth;
        _locations = locations;
        _prefs = prefs;
        _connection = connection;
        // Without a shared cell, this model keeps a private one, and only its own screens see the
        // feed failure.
        _problem = feedProblem ?? new StateCell<BridgeFeedProblem?>(null);
        // The lambda reads Setup at call time, so pairing always checks against the bridge
        // currently saved, not the one present at construction. Setup's initializer has run before
        // this body, so the cell exists.
        Pair = new LanPairFlow<BridgeConfig>(() => Setup.Value.Bridge, b => b.Fingerprint, OnPaired, pairer,
                                             probe, watch);
    }

    /// <summary>
    /// Stays Loading until InitAsync or SignedInAsync decides.
    /// </summary>
    public StateCell<AuthState> Auth { get; } = new(AuthState.Loading);
    public StateCell<SetupUi> Setup { get; } = new(new SetupUi());

    /// <summary>The shared pairing/repair state machine — the same one the phone tabs use.</summary>
    public LanPairFlow<BridgeConfig> Pair { get; }

    /// <summary>Which transport the bottom-left dot shows.</summary>
    public StateCell<Transport> Transport => _connection.Transport;

    /// <summary>The lines under the total.</summary>
    public StateCell<IReadOnlyList<string>> Lines => _connection.Lines;

    public StateCell<BridgeFeedProblem?> FeedProblem => _problem;
    public DisplayPrefs Prefs => _prefs;

    /// <summary>The screen to draw. A follow-up below setup doubles as the way back up, so going
    /// back is never a dead end.</summary>
    public DisplayScreen Screen => Auth.Value switch
    {
        AuthState.Loading => DisplayScreen.Loading,
        AuthState.SignedOut => DisplayScreen.SignIn,
        _ => Setup.Value.Step switch
        {
            SetupStep.LoadingLocations or SetupStep.PickLocation => DisplayScreen.Locations,
            SetupStep.PairBridge => DisplayScreen.Pair,
            _ => DisplayScreen.Board,
        },
    };

    /// <summary>The board only warns when there is something to warn about; the dot covers the rest.</summary>
    public bool ShowCertChanged => Screen == DisplayScreen.Board && Pair.State.Value.CertChanged is not null;

    /// <summary>Only on LAN. Cloud carries no token, and a cloud failure already has its own message.</summary>
    public bool ShowRejected => Screen == DisplayScreen.Board
                             && Setup.Value.Source == DisplaySource.Lan
                             && _problem.Value == BridgeFeedProblem.Rejected;

    /// <summary>May the follow-up setting be backed out of? Only once a source is saved — the board
    /// must always end up drawable, and backing out of the very first setup would leave it empty.</summary>
    public bool CanCancelPair => Setup.Value.Source != DisplaySource.None
                              && (Setup.Value.Source != DisplaySource.Lan || Setup.Value.Bridge is not null);

    // ---- lifecycle ----

    /// <summary>Try the silent refresh; if there is a session, run the location gate and start the feed.</summary>
    public async Task InitAsync(CancellationToken ct = default)
    {
        bool ok;
        try
        {
            ok = await _auth.RestoreAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any error other than cancellation counts as having no session. Cancellation
            // propagates and leaves Auth at Loading.
            ok = false;
        }

        if (ok)
        {
            Auth.Value = AuthState.SignedIn;
            await OnSignedInAsync(ct).ConfigureAwait(false);
        }
        else
        {
            Auth.Value = AuthState.SignedOut;
        }
    }

    /// <summary>The phone's result came in through the MSIX protocol.</summary>
    public Task SignedInAsync(CancellationToken ct = default)
    {
        // Setting Auth first puts the Locations screen up while prefs load, because a fresh
        // SetupUi starts at LoadingLocations.
        Auth.Value = AuthState.SignedIn;
        return OnSignedInAsync(ct);
    }

    /// <summary>Forget the account and everything chosen for it, so the next sign-in starts clean.</summary>
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        try
        {
            // Failures here are ignored so the local reset below always runs.
            await _auth.SignOutAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            /* Local credentials are gone either way; a failed server call must not strand the screen. */
        }

        // Auth is set last, so anything reacting to SignedOut already sees cleared prefs, a
        // stopped feed and a fresh SetupUi.
        _prefs.ClearAll();
        _connection.Stop();
        Pair.Reset();
        _problem.Value = null;
        Setup.Value = new SetupUi();
        Auth.Value = AuthState.SignedOut;
    }

    private async Task OnSignedInAsync(CancellationToken ct)
    {
        DevicePrefs p = _prefs.Load();
        if (p.Location is not null)
        {
            // The saved location and source are used straight away; the location list is never
            // fetched just to draw the board.
            Setup.Value = Setup.Value with { Location = p.Location, Bridge = p.Bridge, Source = p.Source, Step = SetupStep.LoadingLocations };
            AfterLocationKnown(p.Location, p.Bridge, p.Source);
            return;
        }

        await LoadLocationsForPickerAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Fetch the locations visible to this sign-in and show the picker — or, for a single
    /// location, spare the user a question with one only choice. A fetch failure leaves the picker
    /// open so the user can retry rather than being stuck in a half-chosen setup.</summary>
    public async Task LoadLocationsForPickerAsync(CancellationToken ct = default)
    {
        // The failure flag and empty reason are reset first, so a retry never shows the previous
        // attempt's result while loading.
        Setup.Value = Setup.Value with { Step = SetupStep.LoadingLocations, LoadFailed = false, EmptyReason = StaffLocationsEmpty.None };

        bool failed = false;
        IReadOnlyList<LocationInfo> all;
        try
        {
            all = await _locations.FetchLocationsAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed fetch looks like an empty list. LoadFailed is what tells the picker to
            // offer a retry instead of an empty-account message.
            all = Array.Empty<LocationInfo>();
            failed = true;
        }

        // Exactly one location is picked automatically. Zero locations, whether from an empty
        // result or a failed fetch, and two or more go to the picker.
        if (all.Count == 1)
        {
            SelectLocation(new LocationChoice(all[0].Id, all[0].DisplayName));
        }
        else
        {
            // The display identifies whatever matched the sign-in as a location, so an empty or
            // staff-only matching set becomes "read-only account", never "no locations exist".
            Setup.Value = Setup.Value with
            {
                Step = SetupStep.PickLocation, Locations = all, LoadFailed = failed,
                EmptyReason = _locations.EmptyReason(all.Count),
            };
        }
    }

    public void SelectLocation(LocationChoice choice)
    {
        _prefs.SaveLocation(choice);
        // Bridge and source are read back from prefs after saving the location, not carried over
        // from the current setup.
        DevicePrefs p = _prefs.Load();
        Setup.Value = Setup.Value with { Location = choice, Bridge = p.Bridge, Source = p.Source };
        AfterLocationKnown(choice, p.Bridge, p.Source);
    }

    /// <summary>
    /// Where to go once both the sign-in and the location are known — for the initial setup and for
    /// going back through it. A source already chosen is reused and the feed resumes on it; with
    /// none, the feed starts without a bridge and the pair question is offered as a follow-up.
    /// </summary>
    private void AfterLocationKnown(LocationChoice location, BridgeConfig? bridge, DisplaySource source)
    {
        // A LAN source without a saved bridge is treated like no source at all, and the pair
        // question is asked.
        SetupStep next = source switch
        {
            DisplaySource.Lan => bridge is not null ? SetupStep.Ready : SetupStep.PairBridge,
            DisplaySource.ThisPc or DisplaySource.Cloud => SetupStep.Ready,
            _ => SetupStep.PairBridge,
        };
        Setup.Value = Setup.Value with { Step = next, Bridge = bridge, Source = source };
        // The feed starts even at PairBridge. Endpoint returns null for Cloud, for no source, and
        // for LAN without a bridge.
        _connection.Start(location.Id, Endpoint(source, bridge));
    }

    /// <summary>One board transport for every way of being connected — which source to use is only
    /// decided here, in one place.</summary>
    internal static BridgeEndpoint? Endpoint(DisplaySource source, BridgeConfig? bridge) => source switch
    {
        DisplaySource.Lan when bridge is not null => new BridgeEndpoint.Lan(bridge),
        DisplaySource.ThisPc => BridgeEndpoint.ThisPc.Instance,
        _ => null,
    };

    /// <summary>The user typed the code. The fingerprint still has to be compared afterwards.</summary>
    public Task PairBridge(string host, int port, string pin) => Pair.Start(host, port, pin);

    /// <summary>Answer the fingerprint comparison.</summary>
    public Task ConfirmBridgeFingerprint(bool matches) => Pair.Confirm(matches);

    private void OnPaired(BridgeConfig cfg)
    {
        _prefs.SaveBridge(cfg);
        // Any earlier problem belonged to the previous connection, so it is cleared before the new
        // bridge takes over.
        _problem.Value = null;
        Setup.Value = Setup.Value with { Bridge = cfg, Source = DisplaySource.Lan, Step = SetupStep.Ready };
        _connection.UpdateBridge(new BridgeEndpoint.Lan(cfg));
    }

    /// <summary>Shows locally through the bridge running inside this app.</summary>
    public void UseThisPc()
    {
        Pair.Dismiss();
        _prefs.SaveSource(DisplaySource.ThisPc);
        _problem.Value = null;
        Setup.Value = Setup.Value with { Source = DisplaySource.ThisPc, Step = SetupStep.Ready };
        _connection.UpdateBridge(BridgeEndpoint.ThisPc.Instance);
    }

    public void SkipBridgePairing()
    {
        Pair.Dismiss();
        _prefs.SaveSource(DisplaySource.Cloud);
        _problem.Value = null;
        Setup.Value = Setup.Value with { Source = DisplaySource.Cloud, Step = SetupStep.Ready };
        // A null endpoint is how the cloud source is expressed; Endpoint maps Cloud to null as
        // well.
        _connection.UpdateBridge(null);
    }

    /// <summary>
    /// Only the step changes. Source, bridge and the running feed stay as they are, so CancelPair
    /// can return straight to Ready.
    /// </summary>
    public void RepairBridge() => Setup.Value = Setup.Value with { Step = SetupStep.PairBridge };

    /// <summary>Back out of a follow-up setting, leaving the chosen source untouched. No-op where
    /// there is nothing to go back to — <see cref="CanCancelPair"/> guards the same thing for the UI.</summary>
    public void CancelPair()
    {
        // For example, Source None gives false, and Lan with no bridge gives false. ThisPc or
        // Cloud gives true, and so does Lan with a bridge.
        if (!CanCancelPair)
        {
            return;
        }

        Pair.Dismiss();
        Setup.Value = Setup.Value with { Step = SetupStep.Ready };
    }

    public void ForgetBridge()
    {
        Pair.Reset();
        _prefs.ClearBridge();
        _problem.Value = null;
        // Source None with PairBridge makes CanCancelPair false, so the user has to pick a source
        // again before the board returns.
        Setup.Value = Setup.Value with { Step = SetupStep.PairBridge, Bridge = null, Source = DisplaySource.None };
        _connection.UpdateBridge(null);
    }

    public ValueTask DisposeAsync()
    {
        // The pairing flow is detached before the connection is disposed.
        Pair.Detach();
        return _connection.DisposeAsync();
    }
}
