// Stand-in for the maker's Garvora.Core libraries: logging, secrets, JSON, profile models.
using System.Text.Json;

namespace Garvora.Core.Support
{
    public interface ICoreLog
    {
        void Debug(string tag, string message);
        void Info(string tag, string message);
        void Warn(string tag, string message);
    }

    public sealed class NullCoreLog : ICoreLog
    {
        public static NullCoreLog Instance { get; } = new();
        public void Debug(string tag, string message) { }
        public void Info(string tag, string message) { }
        public void Warn(string tag, string message) { }
    }
}

namespace Garvora.Core.Platform
{
    public interface ISecretStore
    {
        string? Read(string key);
        void Write(string key, string value);
        void Delete(string key);
    }

    /// <summary>Stands in for the OS credential vault: one file a key in a folder.</summary>
    public sealed class FileSecretStore : ISecretStore
    {
        private readonly string _dir;

        public FileSecretStore(string dir)
        {
            Directory.CreateDirectory(dir);
            _dir = dir;
        }

        public string? Read(string key) => File.Exists(PathOf(key)) ? File.ReadAllText(PathOf(key)) : null;
        public void Write(string key, string value) => File.WriteAllText(PathOf(key), value);
        public void Delete(string key) => File.Delete(PathOf(key));

        private string PathOf(string key) => Path.Combine(_dir, key + ".secret");
    }
}

namespace Garvora.Core.Json
{
    public static class GarvoraJson
    {
        private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

        public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
    }
}

namespace Garvora.Core.Models
{
    /// <summary><c>users/{owner}/userprofile.json</c>: the owner's locations by id.</summary>
    public sealed class UserProfile
    {
        public Dictionary<string, UserProfileLocation>? Locations { get; init; }
    }

    public sealed class UserProfileLocation
    {
        public string? Name { get; init; }
        public string? DomainName { get; init; }
        public bool? Active { get; init; }
    }

    /// <summary><c>users/{owner}/locations/{id}/profile.location.json</c>.</summary>
    public sealed class LocationProfile
    {
        public string? Name { get; init; }
        public string? DomainName { get; init; }
    }
}
