// Stand-in for the Obrilia backend (stubs/Server): the realtime TCP port, one JSON object a line.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obrilia.Server;

internal sealed class Realtime
{
    sealed class Connection(TcpClient tcp)
    {
        public readonly TcpClient Tcp = tcp;
        public int DeviceId;
        readonly SemaphoreSlim _write = new(1, 1);

        public async Task SendAsync(string line)
        {
            var bytes = Encoding.UTF8.GetBytes(line + "\n");
            await _write.WaitAsync();
            try { await Tcp.GetStream().WriteAsync(bytes); }
            finally { _write.Release(); }
        }
    }

    readonly Store _store;
    readonly TcpListener _listener;
    readonly CancellationTokenSource _stop = new();
    readonly List<Connection> _connections = [];

    public Realtime(Store store, int port)
    {
        _store = store;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try { _ = ServeAsync(new Connection(await _listener.AcceptTcpClientAsync(_stop.Token))); }
            catch { return; }
        }
    }

    async Task ServeAsync(Connection conn)
    {
        try
        {
            using var reader = new StreamReader(conn.Tcp.GetStream(), Encoding.UTF8);
            while (await reader.ReadLineAsync(_stop.Token) is { } line)
            {
                JsonObject? msg;
                try { msg = JsonNode.Parse(line) as JsonObject; } catch (JsonException) { continue; }
                var type = msg?["type"]?.ToString();
                if (type == "hello")
                {
                    var device = _store.DeviceByKey(msg!["api_key"]?.ToString());
                    if (device == null) { await conn.SendAsync("{\"type\":\"error\",\"error\":\"Unknown API key\"}"); break; }
                    conn.DeviceId = device.Id;
                    lock (_connections) if (!_connections.Contains(conn)) _connections.Add(conn);
                    Console.WriteLine($"TCP hello device {device.Id} -> ready");
                    await conn.SendAsync("{\"type\":\"ready\"}");
                }
                else if (conn.DeviceId == 0 && type != "ping") await conn.SendAsync("{\"type\":\"error\",\"error\":\"Say hello with an api_key first\"}");
                else if (type == "call_response")
                {
                    Console.WriteLine($"TCP call_response {msg!["call_id"]} {msg["response"]}");
                    _store.RespondToCall(conn.DeviceId, msg["call_id"]?.ToString(), msg["response"]?.ToString());
                }
            }
        }
        catch { }
        finally
        {
            lock (_connections) _connections.Remove(conn);
            conn.Tcp.Dispose();
        }
    }

    /// <summary>Sends one line to every connected device of these users; answers how many got it.</summary>
    public async Task<int> SendToUsers(IEnumerable<int> userIds, object payload)
    {
        var line = JsonSerializer.Serialize(payload);
        var devices = _store.DeviceIdsOf(userIds);
        Connection[] targets;
        lock (_connections) targets = _connections.Where(c => devices.Contains(c.DeviceId)).ToArray();
        var sent = 0;
        foreach (var target in targets)
        {
            try { await target.SendAsync(line); sent++; } catch { }
        }
        return sent;
    }

    public void Drop(int deviceId)
    {
        lock (_connections) foreach (var c in _connections.Where(c => c.DeviceId == deviceId)) c.Tcp.Close();
    }

    public void Stop()
    {
        _stop.Cancel();
        _listener.Stop();
        lock (_connections) foreach (var c in _connections) c.Tcp.Close();
    }
}
