namespace LanveFen.Data;

/// <summary>
/// None comes first, so a default value means nothing seen yet.
/// </summary>
public enum DisplaySource
{
    /// Nothing seen yet.
    None,
    /// Straight from the local Windows bridge.
    Lan,
    /// Through the cloud, originated by the bridge.
    ThisPc,
    /// Through the cloud, originated by a phone.
    Cloud,
}
