// Stand-in for the programs' backend: starts the local server on the given prefix
// (default http://127.0.0.1:5080/) with the state from data.json, until Ctrl+C.
using ApiServer;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
using var server = new Server(prefix, ApiState.Load(Path.Combine(AppContext.BaseDirectory, "data.json")));
server.Start();
Console.WriteLine($"ApiServer listening on {prefix}  (set MULWECHAT_API_BASE_URL={server.BaseUrl})");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
