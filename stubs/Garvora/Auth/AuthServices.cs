// Stand-in for the maker's sign-in service (Garvora.Auth): a plain session over the cloud storage
// stand-in. There is no password or device-code check; an account is a file in the brand's bucket.
using System.Text.Json;
using Garvora.Core.Json;
using Garvora.Core.Session;
using Garvora.Core.Staff;
using Garvora.Core.Storage;

namespace Garvora.Auth;

/// <summary>The signed-in account: its owner and, for staff, the granted location ids.</summary>
public sealed record AuthSession(string Email, string Owner, IReadOnlyList<string>? StaffLocations);

/// <summary>Signs in with an e-mail (<c>accounts/{email}.json</c>), keeps the session in the app's
/// folder so a restart restores it, and answers who the owner is and what staff may see.</summary>
public sealed class AuthServices(IS3Storing storage, Brand brand, string appDir) : ISessionProviding, IStaffLocationScope
{
    private readonly string _file = Path.Combine(appDir, "session.json");
    private AuthSession? _session;

    public Brand Brand { get; } = brand;
    public bool IsStaff => _session?.StaffLocations is not null;

    public async Task<bool> RestoreAsync(CancellationToken ct = default)
    {
        _session = File.Exists(_file) ? GarvoraJson.Deserialize<AuthSession>(await File.ReadAllTextAsync(_file, ct)) : null;
        return _session is not null;
    }

    public async Task SignInAsync(string email, CancellationToken ct = default)
    {
        email = email.Trim().ToLowerInvariant();
        string raw;
        try
        {
            raw = await storage.DownloadTextAsync(Brand.DataBucket, $"accounts/{email}.json", ct);
        }
        catch (KeyNotFoundException)
        {
            throw new InvalidOperationException($"No account for {email}.");
        }
        var account = GarvoraJson.Deserialize<AuthSession>(raw);
        if (string.IsNullOrWhiteSpace(account?.Owner)) throw new InvalidOperationException($"The account {email} has no owner.");
        _session = account with { Email = email };
        Directory.CreateDirectory(appDir);
        await File.WriteAllTextAsync(_file, JsonSerializer.Serialize(_session, new JsonSerializerOptions(JsonSerializerDefaults.Web)), ct);
    }

    public Task SignOutAsync(CancellationToken ct = default)
    {
        _session = null;
        File.Delete(_file);
        return Task.CompletedTask;
    }

    public Task<string> CurrentOwnerIdAsync(CancellationToken ct = default) =>
        _session is { } s ? Task.FromResult(s.Owner) : throw new InvalidOperationException("Not signed in.");

    public Task<StaffLocationAccess> ResolveAsync(CancellationToken ct = default) =>
        Task.FromResult(_session?.StaffLocations is { } ids ? new StaffLocationAccess(true, ids) : StaffLocationAccess.Owner);
}
