/*
 * The private constructor closes this set to the Lan and ThisPc records.
 */
namespace LanveFen.Data;

public abstract record BridgeEndpoint
{
    private BridgeEndpoint() {}

    public sealed record Lan(BridgeConfig Config) : BridgeEndpoint;
    public sealed record ThisPc : BridgeEndpoint { public static ThisPc Instance { get; } = new(); }
}
