namespace LanveFen.App.Platform;

/// <summary>Whether the app is registered to start at sign-in.</summary>
public sealed record AutostartState(bool Enabled, bool CanChange, bool Packaged);
