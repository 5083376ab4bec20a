/*
 * Lists the monitors through WinForms and manages one value under the current user's Run registry
 * key. The stored value is the quoted path of the running executable. Autostart counts as on only
 * when the stored string equals that value exactly. Both registry methods run on the thread pool
 * via Task.Run.
 */
using LanveFen.Screen;
using Microsoft.Win32;

namespace LanveFen.App.Platform;

/// <summary>What the display reads from Windows: its monitors and the sign-in autostart entry.</summary>
public static class ScreenPlatform
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "LanveFen";

    /// <summary>
    /// The quotes keep a path that contains spaces from being split when Windows runs the command.
    /// </summary>
    private static string Command => $"\"{Environment.ProcessPath}\"";

    /// <summary>
    /// Bounds are in physical pixels; DisplayHost.Place divides them by the DPI scale.
    /// </summary>
    public static IReadOnlyList<MonitorInfo> Monitors() => System.Windows.Forms.Screen.AllScreens
        .Select(s => new MonitorInfo(s.DeviceName, s.Bounds.X, s.Bounds.Y, s.Bounds.Width, s.Bounds.Height, s.Primary))
        .ToList();

    /// <summary>The current user's Run entry for this executable.</summary>
    public static Task<AutostartState> GetAutostartAsync() => Task.Run(() =>
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // A missing key or value yields null and so reads as off, as does an entry that points to
        // another path or adds arguments.
        return new AutostartState(key?.GetValue(RunValue) as string == Command, CanChange: true, Packaged: false);
    });

    public static Task SetAutostartAsync(bool on) => Task.Run(() =>
    {
        // CreateSubKey opens the key for writing, creating it if it is missing; turning autostart
        // off when no value exists does not throw.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on) key.SetValue(RunValue, Command);
        else key.DeleteValue(RunValue, throwOnMissingValue: false);
    });
}
