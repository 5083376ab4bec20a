/*
 * Enums and the auth contract for startup: auth state, the screen shown and the setup step
 * reached.
 */
namespace LanveFen;

public enum AuthState { Loading, SignedOut, SignedIn }

public enum DisplayScreen { Loading, SignIn, Locations, Pair, Board }

/// <summary>The display's session auth: restore and sign out.</summary>
public interface IDisplayAuth
{
    Task<bool> RestoreAsync(CancellationToken ct = default);
    Task SignOutAsync(CancellationToken ct = default);
}

public enum SetupStep { LoadingLocations, PickLocation, PairBridge, Ready }
