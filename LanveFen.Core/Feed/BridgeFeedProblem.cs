namespace LanveFen.Feed;

/// <summary>
/// Rejected is the zero value, so a default reads as Rejected.
/// </summary>
public enum BridgeFeedProblem { Rejected, NoLocalBridge }

/// <summary>Which route is currently carrying the feed.</summary>
public enum Transport { None, Local, Cloud }
