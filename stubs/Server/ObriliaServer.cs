// Stand-in for the Obrilia backend (stubs/Server): starts and stops the whole server, in a test's process or from Program.cs.
using System.Net;

namespace Obrilia.Server;

public sealed class ServerOptions
{
    public int HttpPort { get; set; } = 5080;          // 0 picks a free port
    public int TcpPort { get; set; } = 5081;           // 0 picks a free port
    public int AccessLifetimeSeconds { get; set; } = 900;
    public int UrlDurationSeconds { get; set; } = 300;
}

public sealed class RunningServer : IAsyncDisposable
{
    readonly WebApplication _app;
    readonly Realtime _realtime;
    readonly MediaRelay _relay;
    int _stopped;

    internal RunningServer(WebApplication app, Realtime realtime, MediaRelay relay, Store store, int httpPort)
    {
        (_app, _realtime, _relay, Store, HttpPort) = (app, realtime, relay, store, httpPort);
    }

    public int HttpPort { get; }
    public int TcpPort => _realtime.Port;
    public string BaseUrl => $"http://127.0.0.1:{HttpPort}";
    public Store Store { get; }

    public async Task StopAsync()
    {
        if (Interlocked.Exchange(ref _stopped, 1) == 1) return;
        _relay.Stop();
        _realtime.Stop();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    public ValueTask DisposeAsync() => new(StopAsync());
}

public static class ObriliaServer
{
    public static async Task<RunningServer> StartAsync(ServerOptions options, CancellationToken ct = default)
    {
        var dir = Path.GetDirectoryName(typeof(ObriliaServer).Assembly.Location)!;
        var store = new Store(Store.LoadLicenses(Path.Combine(dir, "licenses.json")), options.AccessLifetimeSeconds, options.UrlDurationSeconds);
        var realtime = new Realtime(store, options.TcpPort);
        var relay = new MediaRelay(store);

        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions { ContentRootPath = dir });
        builder.WebHost.UseKestrelCore().ConfigureKestrel(k => k.Listen(IPAddress.Loopback, options.HttpPort));
        builder.Services.AddRouting();
        builder.Services.AddSingleton<IHostLifetime, QuietLifetime>();
        var app = builder.Build();
        app.Use(async (c, next) =>
        {
            try { await next(c); Console.WriteLine($"{c.Request.Method} {c.Request.Path} {c.Response.StatusCode}"); }
            catch { Console.WriteLine($"{c.Request.Method} {c.Request.Path} 500"); throw; }
        });
        app.UseWebSockets();
        app.Map("/nathcall/ws/calls/{id:int}/media/", (HttpContext c, int id) => relay.HandleAsync(c, id));
        HttpEndpoints.Map(app, store, realtime);

        try { await app.StartAsync(ct); }
        catch { realtime.Stop(); throw; }
        var port = new Uri(app.Urls.First()).Port;
        store.BaseUrl = $"http://127.0.0.1:{port}";
        return new RunningServer(app, realtime, relay, store, port);
    }

    // Ctrl-C belongs to Program.cs (or to the test process), not to the host.
    sealed class QuietLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken ct) => Task.CompletedTask;
        public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
    }
}
