/*
 * Runs DisplayAppModel through DisplayRig against a live BridgeServer, so pairing, the local and
 * LAN feeds and the cloud relay go over real sockets. BridgeFixture starts one bridge for the
 * whole class through xUnit's IClassFixture and IAsyncLifetime, so every test shares its PIN,
 * certificate, wrong-PIN count and relay, and a test that needs a second bridge starts its own.
 * Rigs built on the same folder stand for restarts of the app. Until awaits conditions that the
 * feeds reach asynchronously.
 */
using Garvora.Core.Staff;
using Garvora.Device.Bridge;
using HardwareBridge;
using LanveFen.Data;
using LanveFen.Feed;
using static LanveFen.Tests.DisplayRig;

namespace LanveFen.Tests;

/// <summary>
/// xUnit calls InitializeAsync before the first test of the class and DisposeAsync after the last,
/// so Bridge holds the running server, not the null! placeholder, whenever a test reads it.
/// </summary>
public sealed class BridgeFixture : IAsyncLifetime
{
    public BridgeServer Bridge { get; private set; } = null!;
    /// <summary>
    /// Loopback plus the relay port matches the listener BridgeServer opens for /relay, whose
    /// handler answers 400 to requests that arrive on any other port.
    /// </summary>
    public string RelayUrl => $"ws://127.0.0.1:{Bridge.Options.RelayPort}/relay";
    public async Task InitializeAsync() => Bridge = await StartBridgeAsync();
    public async Task DisposeAsync() => await Bridge.DisposeAsync();
}

/// <summary>DisplayAppModel's jobs, end to end against the bridge and relay stand-in.</summary>
public sealed class DisplayJobsTests(BridgeFixture fixture) : IClassFixture<BridgeFixture>
{
    /// <summary>
    /// xUnit builds the test class only after the fixture's InitializeAsync has run, so this is the
    /// started bridge.
    /// </summary>
    private readonly BridgeServer _bridge = fixture.Bridge;

    [Fact]
    public async Task Start_goes_straight_to_the_saved_board_and_its_feed_or_to_sign_in()
    {
        var dir = NewCloud();
        // The using block ends before the second rig opens, so the first model is disposed and the
        // restarted one sees only what it left in dir.
        await using (var fresh = new DisplayRig(dir, relayUrl: fixture.RelayUrl))
        {
            await fresh.Model.InitAsync();
            Assert.Equal(DisplayScreen.SignIn, fresh.Model.Screen);
            await fresh.AtPairAsync();
            fresh.Model.SkipBridgePairing();
        }

        await using var restarted = new DisplayRig(dir, relayUrl: fixture.RelayUrl);
        await restarted.Model.InitAsync();
        Assert.Equal(DisplayScreen.Board, restarted.Model.Screen);
        Assert.Equal(new LocationChoice("loc-1", "Main Street"), restarted.Model.Setup.Value.Location);
        // The first rig skipped LAN pairing, so after the restart the board is expected to reach
        // the relay given by relayUrl.
        await Until(() => restarted.Model.Transport.Value == Transport.Cloud);
    }

    [Fact]
    public async Task The_picker_lists_active_locations_by_name_and_stays_open_when_storage_fails()
    {
        await using var rig = new DisplayRig();
        await rig.SignInAsync("owner@example.com");
        Assert.Equal(DisplayScreen.Locations, rig.Model.Screen);
        // Assert.Equal compares the lists element by element with record equality, so both the
        // order and the exact name text count.
        Assert.Equal([new LocationInfo("loc-1", "Main Street"), new LocationInfo("loc-2", "harbour.example.com")],
            rig.Model.Setup.Value.Locations);

        // FolderS3Storage throws KeyNotFoundException for a missing file, so the next load fails,
        // and the picker must stay open, set LoadFailed and hold an empty list rather than null.
        File.Delete(Profile(rig.Dir));
        await rig.Model.LoadLocationsForPickerAsync();
        Assert.Equal(DisplayScreen.Locations, rig.Model.Screen);
        Assert.True(rig.Model.Setup.Value.LoadFailed);
        Assert.Empty(rig.Model.Setup.Value.Locations!);
    }

    [Fact]
    public async Task Staff_sees_only_its_grant_chosen_without_asking_and_its_granted_ids_when_the_profile_is_unreadable()
    {
        await using var rig = new DisplayRig();
        await rig.SignInAsync("staff@example.com");
        Assert.Equal(DisplayScreen.Pair, rig.Model.Screen);
        Assert.Equal(new LocationChoice("loc-2", "harbour.example.com"), rig.Model.Setup.Value.Location);

        File.Delete(Profile(rig.Dir));
        await rig.Model.LoadLocationsForPickerAsync();
        // With the owner's profile gone, the granted location is still expected to be chosen, now
        // under the name Harbour Cafe.
        Assert.Equal(new LocationChoice("loc-2", "Harbour Cafe"), rig.Model.Setup.Value.Location);

        var strangerDir = NewCloud();
        // The only grant, loc-9, is not among the owner's locations, so the granted-id filter
        // leaves nothing. StaffLocationScopes.EmptyReason maps zero locations under a staff scope
        // to ReadOnly, not NoList.
        File.WriteAllText(Path.Combine(strangerDir, "cloud", "lanvefen", "accounts", "staff@example.com.json"),
            """{"owner":"owner-1","staffLocations":["loc-9"]}""");
        await using var stranger = new DisplayRig(strangerDir);
        await stranger.SignInAsync("staff@example.com");
        Assert.Equal((DisplayScreen.Locations, StaffLocationsEmpty.ReadOnly), (stranger.Model.Screen, stranger.Model.Setup.Value.EmptyReason));
    }

    [Fact]
    public async Task Pairing_over_the_LAN_needs_the_right_PIN_and_a_confirmed_code_then_lines_come_over_HTTPS()
    {
        await using var rig = await new DisplayRig().AtPairAsync();
        var pair = rig.Model.Pair.State;
        int port = _bridge.Options.LanPort;

        // Picks a PIN sure to differ from the bridge's six random digits. This miss counts toward
        // the shared bridge's limit of five, and the correct PIN below resets the count to zero,
        // so later pairings are not refused with 429.
        await rig.Model.PairBridge("127.0.0.1", port, _bridge.Pin == "000000" ? "111111" : "000000");
        Assert.Equal("Wrong PIN.", pair.Value.Error);

        await rig.Model.PairBridge("127.0.0.1", port, _bridge.Pin);
        // Code upper-cases the fingerprint's first twelve characters in groups of four:
        // 3FA9C01B27E4D5… gives "3FA9 C01B 27E4".
        Assert.Equal(LanPairFlow<BridgeConfig>.Code(_bridge.Fingerprint), pair.Value.Confirm);
        // Refusing the code drops the pending value, so nothing is saved and a new PairBridge call
        // is needed before confirming.
        await rig.Model.ConfirmBridgeFingerprint(false);
        Assert.Null(rig.Prefs.Load().Bridge);
        Assert.Equal(DisplayScreen.Pair, rig.Model.Screen);

        await rig.Model.PairBridge("127.0.0.1", port, _bridge.Pin);
        await rig.Model.ConfirmBridgeFingerprint(true);
        Assert.Equal(DisplayScreen.Board, rig.Model.Screen);
        // A fresh DisplayPrefs on the same folder and secret store checks what reached disk, not
        // the model's memory.
        var saved = new DisplayPrefs(Path.Combine(rig.Dir, "app"), rig.Secrets).Load();
        Assert.Equal((DisplaySource.Lan, _bridge.Fingerprint), (saved.Source, saved.Bridge!.Fingerprint));
        // The token must not appear in display-prefs.json; the secret store handed to DisplayPrefs
        // is the other place it can be kept.
        Assert.DoesNotContain(saved.Bridge.Token, File.ReadAllText(Path.Combine(rig.Dir, "app", "display-prefs.json")));

        await Until(() => rig.Model.Transport.Value == Transport.Local);
        await _bridge.ShowAsync(null, "Tea  2.00", "Total  2.00");
        await Until(() => rig.Model.Lines.Value.SequenceEqual(["Tea  2.00", "Total  2.00"]));
    }

    [Fact]
    public async Task A_bridge_with_a_new_certificate_or_an_unknown_token_warns_on_the_board()
    {
        // Saves a bridge straight into prefs and runs InitAsync again, so the model starts from
        // that pairing without the pair flow.
        async Task<DisplayRig> Saved(string token, string fingerprint)
        {
            var rig = await new DisplayRig().AtPairAsync();
            rig.Prefs.SaveBridge(new BridgeConfig("127.0.0.1", _bridge.Options.LanPort, token, fingerprint));
            await rig.Model.InitAsync();
            return rig;
        }

        // Sixty-four A's have the length of the bridge's hex SHA-256 fingerprint but don't match
        // it, so the board should report the certificate the bridge actually presents.
        await using var restarted = await Saved("any", new string('A', 64));
        await Until(() => restarted.Model.ShowCertChanged);
        Assert.Equal(_bridge.Fingerprint, restarted.Model.Pair.State.Value.CertChanged);

        // The fingerprint matches but the token was never issued, and /events over HTTPS answers
        // 401 to unknown tokens.
        await using var unknown = await Saved("unknown-token", _bridge.Fingerprint);
        await Until(() => unknown.Model.ShowRejected);
    }

    [Fact]
    public async Task This_PC_shows_the_local_bridge_that_the_probe_finds_or_says_there_is_none()
    {
        await using var rig = await new DisplayRig(probePort: _bridge.Options.LocalPort).AtPairAsync();
        rig.Model.UseThisPc();
        await Until(() => rig.Model.Transport.Value == Transport.Local);
        await _bridge.ShowAsync(null, "Local  1.00");
        await Until(() => rig.Model.Lines.Value.SequenceEqual(["Local  1.00"]));

        await using var none = await new DisplayRig().AtPairAsync();
        none.Model.UseThisPc();
        await Until(() => none.Model.FeedProblem.Value == BridgeFeedProblem.NoLocalBridge);
    }

    [Fact]
    public async Task Cloud_lines_come_over_the_relay_but_not_while_the_bridge_is_connected()
    {
        // A second bridge serves as this PC's bridge, so local and relay lines come from different
        // servers and can be told apart.
        await using var local = await StartBridgeAsync();
        await using var rig = await new DisplayRig(probePort: local.Options.LocalPort, relayUrl: fixture.RelayUrl).AtPairAsync();
        rig.Model.SkipBridgePairing();
        await Until(() => rig.Model.Transport.Value == Transport.Cloud);
        // The relay forwards a posted line only to subscribers whose locationId equals the posted
        // one, here loc-1.
        await _bridge.ShowAsync("loc-1", "Cloud  3.00");
        await Until(() => rig.Model.Lines.Value.SequenceEqual(["Cloud  3.00"]));

        rig.Model.UseThisPc();
        await Until(() => rig.Model.Transport.Value == Transport.Local);
        var seen = new List<IReadOnlyList<string>>();
        // Records every value the event reports from here on, so DoesNotContain catches a relay
        // line that was shown even briefly while the local bridge is connected.
        rig.Model.Lines.Changed += seen.Add;
        await _bridge.ShowAsync("loc-1", "Cloud  4.00");
        await local.ShowAsync(null, "Local  5.00");
        await Until(() => rig.Model.Lines.Value.SequenceEqual(["Local  5.00"]));
        Assert.DoesNotContain(seen, l => l.SequenceEqual(["Cloud  4.00"]));
    }

    [Fact]
    public async Task Sign_out_forget_and_cancel_go_back_as_far_as_they_should()
    {
        await using var rig = await new DisplayRig().AtPairAsync();
        rig.Model.CancelPair();
        Assert.Equal(DisplayScreen.Pair, rig.Model.Screen);

        rig.Model.UseThisPc();
        // Cancelling a re-pair that started from the board is expected to return to the board, not
        // to the pair screen.
        rig.Model.RepairBridge();
        rig.Model.CancelPair();
        Assert.Equal(DisplayScreen.Board, rig.Model.Screen);

        rig.Model.ForgetBridge();
        Assert.Equal((DisplayScreen.Pair, DisplaySource.None), (rig.Model.Screen, rig.Prefs.Load().Source));

        // Set before sign-out so the reload below can show that the monitor and fullscreen choices
        // survive it while the location is cleared.
        rig.Prefs.Monitor = @"\\.\DISPLAY2";
        rig.Prefs.Fullscreen = false;
        await rig.Model.SignOutAsync();
        Assert.Equal(DisplayScreen.SignIn, rig.Model.Screen);
        var after = new DisplayPrefs(Path.Combine(rig.Dir, "app"), rig.Secrets);
        Assert.Equal((null, @"\\.\DISPLAY2", false), (after.Load().Location, after.Monitor, after.Fullscreen));

        await using var restarted = new DisplayRig(rig.Dir);
        await restarted.Model.InitAsync();
        Assert.Equal(DisplayScreen.SignIn, restarted.Model.Screen);
    }
}
