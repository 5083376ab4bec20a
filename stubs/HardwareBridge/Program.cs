// Runs the bridge and relay stand-in: dotnet run --project stubs/HardwareBridge [-- --local 9100 --lan 9101 --relay 9200 --lan-address 0.0.0.0]
using HardwareBridge;

string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

var o = new BridgeOptions(
    int.Parse(Arg("--local") ?? "9100"), int.Parse(Arg("--lan") ?? "9101"), int.Parse(Arg("--relay") ?? "9200"),
    Arg("--lan-address") ?? "0.0.0.0");
await using var bridge = await BridgeServer.StartAsync(o);
Console.WriteLine($"garvora-hardware-bridge stand-in");
Console.WriteLine($"  PIN:         {bridge.Pin}");
Console.WriteLine($"  certificate: {bridge.Fingerprint} (code {string.Join(" ", bridge.Fingerprint[..12].Chunk(4).Select(c => new string(c)))})");
Console.WriteLine($"  this PC:     http://127.0.0.1:{o.LocalPort}  (POST /display with a JSON array of lines, ?locationId= for the relay)");
Console.WriteLine($"  LAN:         https://{o.LanAddress}:{o.LanPort}");
Console.WriteLine($"  relay:       ws://127.0.0.1:{o.RelayPort}/relay");
await bridge.WaitForShutdownAsync();
