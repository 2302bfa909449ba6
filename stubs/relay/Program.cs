// Stand-in for the maker's live-help relay, which can't be had here: see LiveRelay.cs.
// Usage: dotnet run --project stubs/relay [address] [report folder]
// (defaults http://127.0.0.1:5280 and ./reports); point Settings.LiveRelayUrl at the address.
using TelveTor.Stubs.Relay;

var folder = args.Length > 1 ? args[1] : "reports";
await using var relay = await LiveRelay.StartAsync(args.Length > 0 ? args[0] : "http://127.0.0.1:5280", folder);
Console.WriteLine($"Relay stand-in on {relay.Address}, reports in {Path.GetFullPath(folder)}. Ctrl+C stops it.");
await relay.WaitForShutdownAsync();
