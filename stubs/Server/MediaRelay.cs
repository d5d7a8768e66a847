// Stand-in for the Obrilia backend (stubs/Server): the media WebSocket relay between the two participants of a connected call.
using System.Net.WebSockets;
using System.Text;

namespace Obrilia.Server;

internal sealed class MediaRelay(Store store)
{
    sealed class Peer(WebSocket socket)
    {
        public readonly WebSocket Socket = socket;
        readonly SemaphoreSlim _write = new(1, 1);

        public async Task SendAsync(byte[] text, CancellationToken ct)
        {
            await _write.WaitAsync(ct);
            try { await Socket.SendAsync(text, WebSocketMessageType.Text, true, ct); }
            finally { _write.Release(); }
        }
    }

    static readonly byte[] Joined = Encoding.UTF8.GetBytes("{\"type\":\"status\",\"event\":\"joined\"}");
    readonly Dictionary<int, Dictionary<int, Peer>> _calls = [];
    readonly CancellationTokenSource _stop = new();

    public async Task HandleAsync(HttpContext c, int callId)
    {
        if (!c.WebSockets.IsWebSocketRequest) { await Refuse(c, 400, "WebSocket requests only."); return; }
        var user = store.UserByAccess(c.Request.Query["access_token"]);
        if (user == null) { await Refuse(c, 401, "Authentication credentials were not provided or have expired."); return; }
        bool connected;
        lock (store.Gate) connected = store.Calls.Any(x => x.Id == callId && (x.CallerId == user.Id || x.CalleeId == user.Id) && x.Status == "connected");
        if (!connected) { await Refuse(c, 403, "Only the two participants of a connected call may join its media."); return; }

        using var ws = await c.WebSockets.AcceptWebSocketAsync();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, c.RequestAborted);
        var me = new Peer(ws);
        Peer[] both;
        lock (_calls)
        {
            if (!_calls.TryGetValue(callId, out var peers)) _calls[callId] = peers = [];
            peers[user.Id] = me;
            both = peers.Count == 2 ? peers.Values.ToArray() : [];
        }
        try
        {
            foreach (var p in both) await p.SendAsync(Joined, cts.Token);
            var buffer = new byte[64 * 1024];
            while (true)
            {
                using var frame = new MemoryStream();
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(buffer, cts.Token);
                    frame.Write(buffer, 0, r.Count);
                } while (!r.EndOfMessage && r.MessageType != WebSocketMessageType.Close);
                if (r.MessageType == WebSocketMessageType.Close) { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cts.Token); break; }
                if (r.MessageType != WebSocketMessageType.Text) continue;
                Peer? other;
                lock (_calls) other = _calls[callId].Where(p => p.Key != user.Id).Select(p => p.Value).FirstOrDefault();
                if (other != null) try { await other.SendAsync(frame.ToArray(), cts.Token); } catch (WebSocketException) { }
            }
        }
        catch (Exception e) when (e is OperationCanceledException or WebSocketException) { }
        finally
        {
            lock (_calls)
                if (_calls.TryGetValue(callId, out var peers) && peers.GetValueOrDefault(user.Id) == me && peers.Remove(user.Id) && peers.Count == 0) _calls.Remove(callId);
        }
    }

    static Task Refuse(HttpContext c, int status, string detail) => Results.Json(new { detail }, statusCode: status).ExecuteAsync(c);

    public void Stop() => _stop.Cancel();
}
