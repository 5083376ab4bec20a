using LanveFen.Data;

namespace LanveFen;

/// <summary>Everything the setup screens render. Equality is what keeps the state cell quiet.</summary>
public sealed record SetupUi(
    SetupStep Step = SetupStep.LoadingLocations,
    IReadOnlyList<LocationInfo>? Locations = null,
    LocationChoice? Location = null,
    BridgeConfig? Bridge = null,
    DisplaySource Source = DisplaySource.None,
    bool LoadFailed = false,
    Garvora.Core.Staff.StaffLocationsEmpty EmptyReason = Garvora.Core.Staff.StaffLocationsEmpty.None);
