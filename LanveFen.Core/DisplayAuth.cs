using Garvora.Auth;

namespace LanveFen;

/// <summary>The display's session through the platform's sign-in services.</summary>
public sealed class DisplayAuth(AuthServices auth) : IDisplayAuth
{
    /// <summary>
    /// This adapts AuthServices to IDisplayAuth; both calls are forwarded unchanged.
    /// </summary>
    public Task<bool> RestoreAsync(CancellationToken ct = default) => auth.RestoreAsync(ct);

    public Task SignOutAsync(CancellationToken ct = default) => auth.SignOutAsync(ct);
}
