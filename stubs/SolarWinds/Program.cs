// Stands in for a SolarWinds server on this machine (see StandIn.cs). Usage:
//   dotnet run --project stubs/SolarWinds -- --user admin --password secret [--swis-port 17774] [--web-port 8443]
using SolarWinds;

string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

if (Arg("--user") is not { } user || Arg("--password") is not { } password)
{
    Console.Error.WriteLine("Usage: SolarWinds --user NAME --password PASSWORD [--swis-port 17774] [--web-port 8443]");
    return 2;
}

await using var standIn = await StandIn.StartAsync(user, password,
    int.Parse(Arg("--swis-port") ?? "17774"), int.Parse(Arg("--web-port") ?? "8443"));
Console.WriteLine($"SWIS:        127.0.0.1:{standIn.SwisPort} (sign in with this as the server, as {user})");
Console.WriteLine($"Web console: https://127.0.0.1:{standIn.WebPort}/");
Console.WriteLine($"Certificate: {standIn.Certificate.Thumbprint} (self-signed; the sign-in asks you to trust it)");
Console.WriteLine("Ctrl+C stops it.");
await standIn.WaitForShutdownAsync();
return 0;
