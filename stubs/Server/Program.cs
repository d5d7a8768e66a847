// Stand-in for the Obrilia backend (stubs/Server): reads appsettings.json and runs the server until Ctrl-C.
using Obrilia.Server;

var options = new ServerOptions();
new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true).Build().GetSection("Obrilia").Bind(options);

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await using var server = await ObriliaServer.StartAsync(options);
Console.WriteLine($"Obrilia stand-in server on {server.BaseUrl}, realtime TCP 127.0.0.1:{server.TcpPort}; Ctrl-C stops it.");
await stop.Task;
Console.WriteLine("Stopping.");
