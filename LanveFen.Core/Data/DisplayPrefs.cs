using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Platform;

namespace LanveFen.Data;

/// <summary>
/// Per-install display preferences (dashboard source, bridge endpoint, chosen display + fullscreen, install id).
/// Settings are non-secret -> one JSON file; the pairing TOKEN is a credential -> the ISecretStore.
/// </summary>
public sealed class DisplayPrefs
{
    public const int DefaultBridgePort = 9101;
    const string FileName = "display-prefs.json";
    const string SecretBridgeToken = "bridge-token";

    readonly string _file;
    readonly ISecretStore _secrets;
    readonly object _gate = new();
    JsonObject _o;                                        // the whole file; shared + mutated under _gate

    public DisplayPrefs(string dir, ISecretStore secrets)
    {
        Directory.CreateDirectory(dir);
        _file = Path.Combine(dir, FileName);
        _secrets = secrets;
        _o = Read(_file);
    }

    static JsonObject Read(string file)
    {
        try { return !File.Exists(file) ? [] : JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? []; }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return []; }
    }
    string? S(string k) { lock (_gate) { return _o[k] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s : null; } }
    int? I(string k) { lock (_gate) { return _o[k] is JsonValue v && v.TryGetValue<int>(out var n) ? n : null; } }
    bool? B(string k) { lock (_gate) { return _o[k] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null; } }

    void Put(params (string k, JsonNode? v)[] values)          // null value => remove the key
    {
        lock (_gate)
        {
            foreach (var (k, v) in values)
            {
                if (v is null) _o.Remove(k); else _o[k] = v;
            }
            Write();
        }
    }
    void Write()                                               // caller holds _gate
    {
        var tmp = _file + ".tmp";
        File.WriteAllText(tmp, _o.ToJsonString());
        File.Move(tmp, _file, overwrite: true);               // atomic replace: no corrupt file on a mid-write crash
    }

    public DevicePrefs Load() => new(
        S("location_id") is { } id ? new LocationChoice(id, S("location_name") ?? id) : null,
        Bridge(),
        Source);

    BridgeConfig? Bridge()
    {
        if (S("bridge_host") is not { } h) return null;
        if (_secrets.Read(SecretBridgeToken) is not { } token || string.IsNullOrWhiteSpace(token)) return null;
        return new BridgeConfig(h, I("bridge_port") ?? DefaultBridgePort, token, S("bridge_fingerprint"));
    }

    public DisplaySource Source =>
        Enum.TryParse<DisplaySource>(S("source"), ignoreCase: true, out var v) && Enum.IsDefined(v)
            ? v
            : (S("bridge_host") is null ? DisplaySource.None : DisplaySource.Lan);   // migration: a saved Bridge => Lan

    public void SaveLocation(LocationChoice choice) => Put(("location_id", choice.Id), ("location_name", choice.Name));

    public void SaveBridge(BridgeConfig cfg)
    {
        _secrets.Write(SecretBridgeToken, cfg.Token);          // token first: the bridge never becomes selectable without it
        Put(("bridge_host", cfg.Host), ("bridge_port", cfg.Port), ("bridge_fingerprint", cfg.Fingerprint), ("source", nameof(DisplaySource.Lan)));
    }

    public void SaveSource(DisplaySource source) => Put(("source", source == DisplaySource.None ? null : source.ToString()));

    /// <summary>Forget the paired bridge (Settings -> "Unpair bridge").</summary>
    public void ClearBridge()
    {
        _secrets.Delete(SecretBridgeToken);
        Put(("bridge_host", null), ("bridge_port", null), ("bridge_fingerprint", null), ("source", null));
    }

    /// <summary>Unpair & clear local data (Settings -> "Clear local data"): drop the bridge token and the saved
    /// location/bridge/source, keeping only this machine's own selections (display + fullscreen) and install id.</summary>
    public void ClearAll()
    {
        _secrets.Delete(SecretBridgeToken);
        lock (_gate)
        {
            var monitor = _o["monitor"]?.DeepClone();
            var fullscreen = _o["fullscreen"]?.DeepClone();
            var install = _o["install_id"]?.DeepClone();
            _o = [];                                           // replaces the object (fields are readonly; _o is not)
            if (monitor is not null) _o["monitor"] = monitor;
            if (fullscreen is not null) _o["fullscreen"] = fullscreen;
            if (install is not null) _o["install_id"] = install;
            Write();
        }
    }

    public string? Monitor { get => S("monitor"); set => Put(("monitor", value)); }
    public bool Fullscreen { get => B("fullscreen") ?? true; set => Put(("fullscreen", value)); }   // default fullscreen
    public string InstallId()
    {
        if (S("install_id") is { } existing) return existing;
        var id = "cd-" + Guid.NewGuid().ToString("N")[..12];
        Put(("install_id", id));
        return id;
    }
}
