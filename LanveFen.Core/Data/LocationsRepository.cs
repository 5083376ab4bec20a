using Garvora.Core.Models;
using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Core.Json;

namespace LanveFen.Data;

public interface ILocationsSource
{
    Task<IReadOnlyList<LocationInfo>> FetchLocationsAsync(CancellationToken ct = default);

    /// <summary>Empty-state reason for a locations count; NoList unless an implementation knows better.</summary>
    Garvora.Core.Staff.StaffLocationsEmpty EmptyReason(int count) => Garvora.Core.Staff.StaffLocationsEmpty.NoList;
}

/// <summary>Fetches the owner's locations from the user profile: takes id + name and skips inactive ones;
/// the name falls back to DomainName, then to the id.
/// Staff sessions are scoped: the profile's locations are filtered by grant; when the profile can't be
/// fetched, staff falls back to its granted location ids.</summary>
public sealed class LocationsRepository : ILocationsSource
{
    private IS3Storing storage; ISessionProviding sessions; Garvora.Core.Staff.IStaffLocationScope? scope;
    public LocationsRepository(IS3Storing storage, ISessionProviding sessions,
        Garvora.Core.Staff.IStaffLocationScope? scope = null)
    { this.storage = storage; this.sessions = sessions; this.scope = scope; }

    public async Task<IReadOnlyList<LocationInfo>> FetchLocationsAsync(CancellationToken ct = default)
    {
        var owner = await sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false);
        var bucket = sessions.Brand.DataBucket;
        var access = scope is null ? Garvora.Core.Staff.StaffLocationAccess.Owner
            : await scope.ResolveAsync(ct).ConfigureAwait(false);
        string raw;
        try
        {
            raw = await storage.DownloadTextAsync(bucket, $"users/{owner}/userprofile.json", ct).ConfigureAwait(false);
        }
        // Staff fallback: only when the profile FETCH fails; an owner session propagates the error.
        catch (Exception ex) when (ex is not OperationCanceledException && access.IsStaff)
        {
            return await Task.WhenAll(access.FallbackIds.Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(async id => new LocationInfo(id,
                    await LocationNameAsync(bucket, owner, id, ct).ConfigureAwait(false) ?? id)))
                .ConfigureAwait(false);
        }
        return access.Filter(FromProfile(GarvoraJson.Deserialize<UserProfile>(raw)), l => l.Id);
    }

    /// <summary>Empty-state reason for a locations count, resolved through the staff location scope.</summary>
    public Garvora.Core.Staff.StaffLocationsEmpty EmptyReason(int count)
        => Garvora.Core.Staff.StaffLocationScopes.EmptyReason(scope, count);

    private async Task<string?> LocationNameAsync(string bucket, string owner, string id, CancellationToken ct)
    {
        try
        {
            var prof = GarvoraJson.Deserialize<LocationProfile>(await storage
                .DownloadTextAsync(bucket, $"users/{owner}/locations/{id}/profile.location.json", ct)
                .ConfigureAwait(false));
            return string.IsNullOrWhiteSpace(prof?.Name) == false
                ? prof!.Name
                : string.IsNullOrWhiteSpace(prof?.DomainName) == false ? prof!.DomainName : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>Pure extraction (testable without IO).</summary>
    internal static IReadOnlyList<LocationInfo> FromProfile(UserProfile? profile)
    {
        return (profile?.Locations ?? new Dictionary<string, UserProfileLocation>())
            .Where(p => p.Value is null || p.Value.Active != false)
            .Select(p => new LocationInfo(p.Key, Name(p.Value) ?? p.Key))
            .ToList();
    }

    private static string? Name(UserProfileLocation? l)
    {
        return string.IsNullOrWhiteSpace(l?.Name) == false ? l!.Name : string.IsNullOrWhiteSpace(l?.DomainName) == false ? l!.DomainName : null;
    }
}
