/*
 * Keeps all user-facing texts of the display as constants grouped by screen, plus one formatter
 * for a LAN source. Views read them directly, so changing a text here changes it wherever it
 * appears.
 */
namespace LanveFen.Strings;

/// <summary>The display's texts.</summary>
public static class DisplayStrings
{
    /// <summary>
    /// DisplayHost uses this as the window title.
    /// </summary>
    public const string AppTitle = "LanveFen Customer Display";
    /// <summary>
    /// This text appears both on the Loading screen and in LocationsView while the locations load.
    /// </summary>
    public const string Loading = "Loading…";

    // Locations
    public const string LocationsTitle = "Choose a location";
    public const string LocationsLoadFailed = "The locations could not be loaded.";
    public const string Retry = "Try again";
    /// <summary>
    /// LocationsView shows this text for any non-None empty reason other than ReadOnly.
    /// </summary>
    public const string LocationsNone = "This account has no locations.";
    /// <summary>
    /// LocationsView shows this text when the empty reason is StaffLocationsEmpty.ReadOnly.
    /// </summary>
    public const string LocationsReadOnly = "This account may only read: it has no location to show.";

    // Pair
    public const string PairTitle = "Connect to the till's bridge";
    public const string PairHint = "Enter the address of the PC that runs the hardware bridge and the PIN on its screen.";
    public const string BridgeHostLabel = "Bridge address";
    public const string BridgePortLabel = "Port";
    public const string PinLabel = "PIN";
    public const string PairAction = "Pair";
    public const string Pairing = "Pairing…";
    public const string UseCloudOnly = "Use the cloud only";
    public const string UseThisPc = "Use the bridge on this PC";
    public const string UseThisPcHint = "For a till that runs on this PC: the display reads its bridge directly.";
    public const string Back = "Back";

    // Board
    public const string CertChangedWarning = "The bridge's certificate has changed. Compare the code again before it is trusted.";
    public const string RejectedWarning = "The bridge no longer accepts this display.";
    /// <summary>
    /// This is the label of the board button that calls the model's RepairBridge.
    /// </summary>
    public const string PairAgain = "Pair again";

    // Settings
    public const string Settings = "Settings";
    public const string SourceLabel = "Lines come from";
    /// <summary>
    /// Puts the given host and port into the sentence, so "host:port" becomes "The bridge at
    /// host:port".
    /// </summary>
    public static string SourceLan(string hostPort) => $"The bridge at {hostPort}";
    public const string SourceThisPc = "The bridge on this PC";
    public const string SourceCloud = "The cloud";
    public const string TransportLocal = "Connected to the bridge.";
    public const string TransportCloud = "Connected through the cloud.";
    public const string TransportNone = "Not connected.";
    public const string NoLocalBridge = "No hardware bridge runs on this PC.";
    public const string GetBridge = "Get the bridge";
    public const string CloudYcOff = "The cloud relay is not set up for this display: pair a bridge or use the one on this PC.";
    public const string MonitorLabel = "Monitor";
    public const string MonitorPrimary = "primary";
    public const string Fullscreen = "Fullscreen";
    public const string Autostart = "Start with Windows";
    public const string RepairBridge = "Unpair the bridge";
    public const string SignOut = "Sign out and clear local data";
    public const string Close = "Close";
    public const string SettingsHint = "Press any key or click the board to open the settings; Esc closes them.";
}
