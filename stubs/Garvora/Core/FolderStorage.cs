// Stand-in for the maker's cloud storage client: objects are files under a folder.
namespace Garvora.Core.Storage;

/// <summary>Reads <c>{root}/{bucket}/{key}</c>. A missing file fails as a missing object does.</summary>
public sealed class FolderS3Storage(string root) : IS3Storing
{
    public async Task<string> DownloadTextAsync(string bucket, string key, CancellationToken ct = default)
    {
        var path = Path.Combine(root, bucket, key);
        if (!File.Exists(path)) throw new KeyNotFoundException($"No such object: {bucket}/{key}");
        return await File.ReadAllTextAsync(path, ct);
    }
}
