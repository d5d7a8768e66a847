/*
 * Carries a call's audio and control events as JSON text frames over one WebSocket. ConnectAsync
 * opens the socket and starts a background loop that joins message fragments. The loop reads each
 * message's "type" and raises AudioReceived, ControlReceived or StatusReceived; other types are
 * ignored. Audio and control sends both pass through one semaphore, so only one send is in flight
 * at a time. CloseAsync sends a close frame when the socket still allows it and cancels the loop.
 * DisposeAsync cancels the loop and disposes the socket without sending a close frame.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Obrilia.Services;

public sealed class CallMediaWebSocketClient : IAsyncDisposable
{
    private readonly ClientWebSocket _socket = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Owned by this client and separate from the token given to ConnectAsync; cancelling it is the
    /// only way the loop is told to stop.
    /// </summary>
    private readonly CancellationTokenSource _receiveCts = new();

    public event Func<MediaSocketAudioMessage, Task>? AudioReceived;
    public event Func<string, Task>? ControlReceived;
    public event Func<string, Task>? StatusReceived;

    public async Task ConnectAsync(Uri uri, CancellationToken cancellationToken)
    {
        await _socket.ConnectAsync(uri, cancellationToken);
        // Fire-and-forget: the loop uses this client's own token, so cancelling the connect token
        // later does not stop receiving, and failures inside the loop end it silently.
        _ = Task.Run(() => ReceiveLoopAsync(_receiveCts.Token));
    }

    public Task SendAudioAsync(MediaSocketAudioMessage message, CancellationToken cancellationToken) =>
        SendTextAsync(JsonSerializer.SerializeToUtf8Bytes(message), cancellationToken);

    public Task SendControlAsync(string eventName, CancellationToken cancellationToken) =>
        SendTextAsync(JsonSerializer.SerializeToUtf8Bytes(new { type = "control", @event = eventName }), cancellationToken);

    public async Task CloseAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A close frame can be sent only while the socket is open or the peer has already sent
            // its close; CloseOutputAsync does not wait for the peer's reply.
            if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "call ended", cancellationToken);
            }
        }
        catch
        {
            // Best effort.
        }

        // The receive loop may be the caller (remote hang-up), so it is stopped, not awaited.
        _receiveCts.Cancel();
    }

    public ValueTask DisposeAsync()
    {
        _receiveCts.Cancel();
        _socket.Dispose();
        return ValueTask.CompletedTask;
    }

    private async Task SendTextAsync(byte[] payload, CancellationToken cancellationToken)
    {
        // ClientWebSocket allows one send at a time; audio and control share the socket.
        await _sendLock.WaitAsync(cancellationToken);
        // The wait sits outside the try, so a cancelled wait, which never took the semaphore, does
        // not release it.
        try
        {
            await _socket.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text, true, cancellationToken);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        var buffer = new byte[16 * 1024];

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // A new stream per message gathers every fragment until EndOfMessage, so a message
                // larger than the 16 KB buffer is parsed whole.
                using var frame = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                    // A close from the peer ends the loop without replying, and any half-received
                    // message is discarded.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return;
                    }

                    frame.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                try
                {
                    // Handlers are awaited inside the loop, so a slow handler delays reading the
                    // next frame.
                    await HandleFrameAsync(Encoding.UTF8.GetString(frame.ToArray()));
                }
                catch
                {
                    // Drop malformed frames; the call should continue.
                }
            }
        }
        catch
        {
            // Socket closed or aborted.
        }
    }

    private async Task HandleFrameAsync(string text)
    {
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        // GetProperty throws when "type" is missing; the loop's per-message catch then drops that
        // frame.
        var type = root.GetProperty("type").GetString();

        if (type == "audio")
        {
            var message = root.Deserialize<MediaSocketAudioMessage>();
            if (message is not null && AudioReceived is not null)
            {
                await AudioReceived(message);
            }
        }
        else if (type == "control")
        {
            if (ControlReceived is not null)
            {
                // Control and status frames must carry "event"; a JSON null there is passed on as
                // an empty string.
                await ControlReceived(root.GetProperty("event").GetString() ?? string.Empty);
            }
        }
        else if (type == "status")
        {
            if (StatusReceived is not null)
            {
                await StatusReceived(root.GetProperty("event").GetString() ?? string.Empty);
            }
        }
    }
}
