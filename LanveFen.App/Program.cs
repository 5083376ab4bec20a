/*
 * Creates the WPF application, merges in GarvoraTheme so that styles named by string resolve, and
 * runs DisplayHost as the main window.
 */
using System.Windows;
using Garvora.UI.Controls;

namespace LanveFen.App;

public static class Program
{
    /// <summary>
    /// WPF requires a single-threaded apartment on its UI thread.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        var app = new Application();
        app.Resources.MergedDictionaries.Add(new GarvoraTheme());
        app.Run(new DisplayHost());
    }
}
