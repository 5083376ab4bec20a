// Stand-in for the maker's Garvora.Core session, storage and staff-scope libraries.
namespace Garvora.Core.Session
{
    /// <summary>The brand the app belongs to; its data lives in <see cref="DataBucket"/>.</summary>
    public sealed record Brand(string DataBucket);

    public interface ISessionProviding
    {
        Brand Brand { get; }
        Task<string> CurrentOwnerIdAsync(CancellationToken ct = default);
    }
}

namespace Garvora.Core.Storage
{
    public interface IS3Storing
    {
        Task<string> DownloadTextAsync(string bucket, string key, CancellationToken ct = default);
    }
}

namespace Garvora.Core.Staff
{
    /// <summary>Why a location list is empty.</summary>
    public enum StaffLocationsEmpty { None, NoList, ReadOnly }

    /// <summary>Which locations the signed-in account may see.</summary>
    public interface IStaffLocationScope
    {
        bool IsStaff { get; }
        Task<StaffLocationAccess> ResolveAsync(CancellationToken ct = default);
    }

    /// <summary>An owner sees everything; staff only the ids it is granted.</summary>
    public sealed record StaffLocationAccess(bool IsStaff, IReadOnlyList<string> FallbackIds)
    {
        public static StaffLocationAccess Owner { get; } = new(false, []);

        public IReadOnlyList<T> Filter<T>(IReadOnlyList<T> items, Func<T, string> id) =>
            IsStaff ? items.Where(i => FallbackIds.Contains(id(i), StringComparer.OrdinalIgnoreCase)).ToList() : items;
    }

    public static class StaffLocationScopes
    {
        public static StaffLocationsEmpty EmptyReason(IStaffLocationScope? scope, int count) =>
            count > 0 ? StaffLocationsEmpty.None
            : scope?.IsStaff == true ? StaffLocationsEmpty.ReadOnly
            : StaffLocationsEmpty.NoList;
    }
}
