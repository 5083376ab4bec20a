/*
 * Contracts for the two feed routes. Cloud connects by location id, local by bridge endpoint; only
 * local lines may be null.
 */
namespace LanveFen.Feed;

using Garvora.Device;
using LanveFen.Data;

public enum FeedState { Disconnected, Connecting, Connected }

public interface ICloudDisplayFeed
{
    StateCell<FeedState> State { get; }
    StateCell<IReadOnlyList<string>> Lines { get; }
    void Connect(string locationId);
    void Disconnect();
}

public interface ILocalDisplayFeed
{
    StateCell<FeedState> State { get; }
    StateCell<IReadOnlyList<string>?> Lines { get; }
    void Connect(BridgeEndpoint endpoint);
    void Disconnect();
}
