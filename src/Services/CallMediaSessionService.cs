/*
 * Runs the media side of a call: captured audio is encrypted and sent over a WebSocket, and
 * received audio is decrypted, reordered and played back. StartAsync checks the options, gets an
 * access token, derives the crypto material, connects the socket and starts the audio device. It
 * then launches a send loop that drains a bounded channel and a playback loop that pulls from the
 * jitter buffer once per frame duration. Socket events report text through StatusChanged and a
 * peer hangup through RemoteHangup. StopAsync tears everything down and resets the counters, and
 * DisposeAsync stops without notifying the peer.
 */
using System.Threading.Channels;
using Obrilia.Services;

namespace Obrilia.Services;

public sealed class CallMediaSessionService : IAsyncDisposable
{
    private readonly AuthService _auth;
    private readonly CallCryptoService _cryptoService;
    private readonly ICallAudioDevice _audioDevice;
    private readonly CallJitterBuffer _jitterBuffer = new();
    /// <summary>
    /// The channel is recreated for each session because StopAsync completes its writer, and a
    /// completed channel cannot be reopened.
    /// </summary>
    private Channel<byte[]> _outgoingFrames = CreateOutgoingFrameChannel();

    private CallMediaWebSocketClient? _socketClient;
    private CallCryptoContext? _cryptoContext;
    private CancellationTokenSource? _cts;
    private Task? _sendLoopTask;
    private Task? _playbackLoopTask;
    private uint _sendSequence;
    private uint _sendTimestamp;
    private string? _callId;
    private bool _isRunning;

    public event Func<string, Task>? StatusChanged;
    public event Func<Task>? RemoteHangup;
    public bool IsRunning => _isRunning;

    public CallMediaSessionService(AuthService auth, CallCryptoService cryptoService, ICallAudioDevice audioDevice)
    {
        _auth = auth;
        _cryptoService = cryptoService;
        _audioDevice = audioDevice;
    }

    public async Task<bool> StartAsync(CallMediaSessionOptions options, CancellationToken cancellationToken = default)
    {
        // Returns true while a session is running, without comparing the new options against the
        // current call.
        if (_isRunning)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(options.CallId) || string.IsNullOrWhiteSpace(options.CallKey))
        {
            await NotifyStatusAsync("Missing media session details.");
            return false;
        }

        // The token is checked before any session state is changed, so a failure here needs no
        // cleanup.
        var accessToken = await _auth.GetOrRefreshAccessTokenAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            await NotifyStatusAsync("Media session could not start because your session expired.");
            return false;
        }

        _callId = options.CallId;
        _cryptoContext = _cryptoService.CreateContext(options.CallKey, options.CallId, options.IsIncomingCall);
        // Clearing resets the expected sequence, so the peer's new stream is not discarded as
        // late.
        _jitterBuffer.Clear();
        _outgoingFrames = CreateOutgoingFrameChannel();

        // The linked source is cancelled either by the caller's token or by StopAsync, and it
        // stops both loops and the capture.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _socketClient = new CallMediaWebSocketClient();
        _socketClient.AudioReceived += OnAudioReceivedAsync;
        _socketClient.ControlReceived += OnControlReceivedAsync;
        _socketClient.StatusReceived += OnStatusReceivedAsync;

        try
        {
            await _socketClient.ConnectAsync(BuildMediaUri(options.CallId, accessToken), _cts.Token);
            await _audioDevice.StartAsync(OnAudioCapturedAsync, _cts.Token);
        }
        catch
        {
            // Release the socket client and token source before a retry replaces them.
            await StopAsync(notifyRemote: false);
            // StopAsync does its cleanup here even though _isRunning is still false, because
            // _socketClient is already set.
            throw;
        }

        // The loops start only after the connection and capture succeed, and IsRunning becomes
        // true only once both have started.
        _sendLoopTask = Task.Run(() => SendLoopAsync(_cts.Token), _cts.Token);
        _playbackLoopTask = Task.Run(() => PlaybackLoopAsync(_cts.Token), _cts.Token);
        _isRunning = true;

        await NotifyStatusAsync("Media ready");
        return true;
    }

    public async Task StopAsync(bool notifyRemote = true, CancellationToken cancellationToken = default)
    {
        if (!_isRunning && _socketClient is null)
        {
            return;
        }

        try
        {
            if (notifyRemote && _socketClient is not null)
            {
                // The hangup is sent before cancellation and closing, while the socket can still
                // carry it.
                await _socketClient.SendControlAsync("hangup", cancellationToken);
            }
        }
        catch
        {
            // Best effort.
        }

        try
        {
            _cts?.Cancel();
        }
        catch
        {
            // Ignore cancellation teardown races.
        }

        // Completing the writer makes WaitToReadAsync return false, which ends the send loop even
        // apart from cancellation.
        _outgoingFrames.Writer.TryComplete();
        _jitterBuffer.Clear();

        if (_sendLoopTask is not null)
        {
            try { await _sendLoopTask; } catch { }
        }

        if (_playbackLoopTask is not null)
        {
            try { await _playbackLoopTask; } catch { }
        }

        // The device is stopped only after both loops have ended, so no playback is queued to a
        // stopped device.
        await _audioDevice.StopAsync();

        if (_socketClient is not null)
        {
            // Handlers are removed before closing, so late socket events do not reach handlers
            // while state is being cleared.
            _socketClient.AudioReceived -= OnAudioReceivedAsync;
            _socketClient.ControlReceived -= OnControlReceivedAsync;
            _socketClient.StatusReceived -= OnStatusReceivedAsync;
            await _socketClient.CloseAsync(cancellationToken);
            await _socketClient.DisposeAsync();
            _socketClient = null;
        }

        _cts?.Dispose();
        _cts = null;
        _sendLoopTask = null;
        _playbackLoopTask = null;
        _sendSequence = 0;
        _sendTimestamp = 0;
        _isRunning = false;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync(false);
    }

    private async Task OnAudioCapturedAsync(byte[] frame)
    {
        // Capture callbacks that arrive before start or after cancellation are dropped.
        if (_cts is null || _cts.IsCancellationRequested)
        {
            return;
        }

        try
        {
            // In DropOldest mode a write to a full channel does not wait; the oldest queued frame
            // is discarded, so a slow socket never blocks capture.
            await _outgoingFrames.Writer.WriteAsync(frame, _cts.Token);
        }
        catch
        {
            // Ignore teardown races.
        }
    }

    private async Task SendLoopAsync(CancellationToken cancellationToken)
    {
        while (await _outgoingFrames.Reader.WaitToReadAsync(cancellationToken))
        {
            while (_outgoingFrames.Reader.TryRead(out var frame))
            {
                if (_cryptoContext is null || _socketClient is null)
                {
                    continue;
                }

                // The sequence rises by one per frame and the timestamp by samples per frame, so
                // with 160 samples per frame the timestamps run 0, 160, 320 and so on.
                var sequence = _sendSequence++;
                var timestamp = _sendTimestamp;
                _sendTimestamp += (uint)_audioDevice.SamplesPerFrame;

                // The codec string must match the one in the message, because the receiver
                // rebuilds the associated data from the message fields.
                var encrypted = _cryptoService.Encrypt(_cryptoContext.Send, sequence, timestamp, _audioDevice.FrameDurationMs, "pcm16", frame);
                var message = new MediaSocketAudioMessage
                {
                    Seq = sequence,
                    Ts = timestamp,
                    DurationMs = _audioDevice.FrameDurationMs,
                    Codec = "pcm16",
                    Data = Convert.ToBase64String(encrypted),
                };

                try
                {
                    await _socketClient.SendAudioAsync(message, cancellationToken);
                }
                catch
                {
                    // A send failure ends this loop for good, while IsRunning stays true until
                    // StopAsync runs.
                    await NotifyStatusAsync("Media transport interrupted");
                    return;
                }
            }
        }
    }

    private async Task PlaybackLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // One frame is taken per frame duration. A gap is filled with BytesPerFrame of silence
            // only once three later frames are waiting.
            if (_jitterBuffer.TryTakeNext(3, _audioDevice.BytesPerFrame, out var frame))
            {
                await _audioDevice.QueuePlaybackAsync(frame, cancellationToken);
            }

            // On cancellation the delay throws, which ends the loop; StopAsync swallows that
            // exception.
            await Task.Delay(_audioDevice.FrameDurationMs, cancellationToken);
        }
    }

    private Task OnAudioReceivedAsync(MediaSocketAudioMessage message)
    {
        if (_cryptoContext is null || string.IsNullOrWhiteSpace(message.Data))
        {
            return Task.CompletedTask;
        }

        try
        {
            var encrypted = Convert.FromBase64String(message.Data);
            // Associated data is rebuilt from the received header, so a frame with a changed
            // header fails the tag check and is dropped in the catch.
            var plain = _cryptoService.Decrypt(_cryptoContext.Receive, message.Seq, message.Ts, message.DurationMs, message.Codec, encrypted);
            _jitterBuffer.Add(message.Seq, plain);
        }
        catch
        {
            // Drop malformed frames; the call should continue.
        }

        return Task.CompletedTask;
    }

    private async Task OnControlReceivedAsync(string eventName)
    {
        if (string.Equals(eventName, "hangup", StringComparison.OrdinalIgnoreCase))
        {
            if (RemoteHangup is not null)
            {
                // This handler does not stop the session itself; that is left to RemoteHangup
                // subscribers.
                await RemoteHangup();
            }
            return;
        }

        await NotifyStatusAsync($"Control: {eventName}");
    }

    /// <summary>
    /// Only "joined" is translated; any other status name is passed through unchanged.
    /// </summary>
    private Task OnStatusReceivedAsync(string eventName) =>
        NotifyStatusAsync(eventName == "joined" ? "Peer connected" : eventName);

    private Task NotifyStatusAsync(string status)
    {
        // With several subscribers, Invoke returns only the last handler's Task, so earlier
        // handlers are not awaited.
        return StatusChanged?.Invoke(status) ?? Task.CompletedTask;
    }

    private static Uri BuildMediaUri(string callId, string accessToken)
    {
        var baseEndpoint = GetMediaEndpointBase();
        // With a base of ".../calls" and call ID "abc", the result is
        // ".../calls/abc/media/?access_token=...". Only the token is escaped.
        if (!baseEndpoint.EndsWith("/"))
        {
            baseEndpoint += "/";
        }

        return new Uri(baseEndpoint + callId + "/media/?access_token=" + Uri.EscapeDataString(accessToken));
    }

    private static string GetMediaEndpointBase()
    {
        try
        {
            // A non-empty string resource overrides the default endpoint; a missing, blank or
            // non-string value falls back to it.
            if (Application.Current?.Resources?.TryGetValue("NathcallMediaWsEndpoint", out var value) == true &&
                value is string configured &&
                !string.IsNullOrWhiteSpace(configured))
            {
                return configured;
            }
        }
        catch
        {
            // Fall back to the default media endpoint when resource lookup is unavailable.
        }

        return "wss://api-routes.example/nathcall/ws/calls/";
    }

    /// <summary>
    /// Holds up to 32 frames. The send loop is the only reader, and capture callbacks may write
    /// concurrently.
    /// </summary>
    private static Channel<byte[]> CreateOutgoingFrameChannel() =>
        Channel.CreateBounded<byte[]>(new BoundedChannelOptions(32)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.DropOldest,
        });
}
