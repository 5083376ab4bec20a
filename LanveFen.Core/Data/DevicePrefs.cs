namespace LanveFen.Data;

/// <summary>Location + where the dashboard comes from.</summary>
public sealed record DevicePrefs(LocationChoice? Location, BridgeConfig? Bridge, DisplaySource Source);
public sealed record LocationChoice(string Id, string Name);
public sealed record LocationInfo(string Id, string DisplayName);
/// <summary>LAN-bridge settings. Fingerprint null = trust on first use; set = pinned.</summary>
public sealed record BridgeConfig(string Host, int Port, string Token, string? Fingerprint = null)
{
    public string BaseUrl => Garvora.Device.Bridge.LanHttp.BaseUrl(Host, Port, Fingerprint);

    // The token is a credential: never part of the text form.
    public override string ToString() => $"BridgeConfig {{ Host = {Host}, Port = {Port}, Fingerprint = {Fingerprint} }}";
}
