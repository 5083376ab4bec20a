using Garvora.Core.Platform;
using LanveFen.Data;

namespace LanveFen.Tests;

public sealed class DisplayPrefsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lanvefen-prefs").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private DisplayPrefs New() => new(_dir, new FileSecretStore(Path.Combine(_dir, "secrets")));

    [Fact]
    public void Choices_are_read_back_by_a_new_instance_and_the_token_lives_only_in_the_secret_store()
    {
        var prefs = New();
        prefs.SaveLocation(new LocationChoice("loc-1", "Main street"));
        prefs.SaveBridge(new BridgeConfig("10.0.0.5", 9101, "tok-secret", "AB12"));

        var again = New().Load();
        Assert.Equal(new DevicePrefs(new LocationChoice("loc-1", "Main street"),
            new BridgeConfig("10.0.0.5", 9101, "tok-secret", "AB12"), DisplaySource.Lan), again);
        Assert.DoesNotContain("tok-secret", File.ReadAllText(Path.Combine(_dir, "display-prefs.json")));

        New().SaveSource(DisplaySource.Cloud);
        Assert.Equal(DisplaySource.Cloud, New().Load().Source);
    }

    [Fact]
    public void An_old_bridge_only_file_reads_as_Lan()
    {
        File.WriteAllText(Path.Combine(_dir, "display-prefs.json"), """{"bridge_host":"10.0.0.5","bridge_port":9105}""");
        new FileSecretStore(Path.Combine(_dir, "secrets")).Write("bridge-token", "tok");

        var p = New().Load();
        Assert.Equal(DisplaySource.Lan, p.Source);
        Assert.Equal(new BridgeConfig("10.0.0.5", 9105, "tok"), p.Bridge);
    }

    [Fact]
    public void ClearAll_keeps_only_the_monitor_fullscreen_and_install_id()
    {
        var prefs = New();
        var install = prefs.InstallId();
        prefs.Monitor = @"\\.\DISPLAY2";
        prefs.Fullscreen = false;
        prefs.SaveLocation(new LocationChoice("loc-1", "Main street"));
        prefs.SaveBridge(new BridgeConfig("10.0.0.5", 9101, "tok", "AB12"));

        prefs.ClearAll();

        var again = New();
        Assert.Equal(new DevicePrefs(null, null, DisplaySource.None), again.Load());
        Assert.Null(new FileSecretStore(Path.Combine(_dir, "secrets")).Read("bridge-token"));
        Assert.Equal((@"\\.\DISPLAY2", false, install), (again.Monitor, again.Fullscreen, again.InstallId()));
    }
}
