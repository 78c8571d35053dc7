// Starts the SQL Server stand-in from the command line: [port] [seed folder] [login] [password].
using MelriFen.Stubs.SqlServer;

var port = args.Length > 0 ? int.Parse(args[0]) : 14333;
var seeds = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "seeds");
var login = args.Length > 2 ? args[2] : "melrifen";
var password = args.Length > 3 ? args[3] : "StandIn-2026";
using var server = new StandInServer(seeds, login, password, port);
Console.WriteLine($"SQL Server stand-in on 127.0.0.1,{server.Port} (login {login}); Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
