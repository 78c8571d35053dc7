// Licence server stand-in, started from the command line: it listens on 127.0.0.1 at the port
// given (0 picks a free one) and refuses every licence, trial and machine request until Ctrl+C.
//   dotnet run --project stubs/LicensingStandIn -- 5317
using MelriFen.Stubs;

var port = args.Length > 0 ? int.Parse(args[0]) : 0;
using var server = LicensingStandIn.Start(port);
Console.WriteLine($"Licensing stand-in on {server.BaseUrl}: point ApiBaseUrl and ServiceBaseUrl here. Ctrl+C stops it.");
// The host's own lifetime ends it on Ctrl+C or SIGTERM.
await server.WaitForShutdownAsync();
