/*
 * Streams call audio on Android. StartAsync ends any earlier session, asks for the microphone
 * permission on the main thread, opens a recorder and a voice-call player, and starts a background
 * loop that reads whole frames and awaits the caller's callback for each. QueuePlaybackAsync
 * writes received frames straight into the player. StopAsync cancels and stops the recorder before
 * awaiting the loop, then releases both devices and clears every field so StartAsync can run
 * again.
 */
using Android.Media;

namespace Obrilia.Services;

/// <summary>Call audio on Android: 16 kHz mono 16-bit PCM in 20 ms frames, captured by AudioRecord and played by AudioTrack.</summary>
public class AndroidCallAudioDevice : ICallAudioDevice
{
    AudioRecord? _recorder;
    AudioTrack? _player;
    CancellationTokenSource? _captureCts;
    Task? _captureTask;

    public int SampleRate => 16000;
    public int Channels => 1;
    public int BitsPerSample => 16;
    public int FrameDurationMs => 20;
    public int SamplesPerFrame => SampleRate * FrameDurationMs / 1000;
    /// <summary>
    /// 320 samples (16000 × 20 / 1000) × 2 bytes gives 640 bytes per frame.
    /// </summary>
    public int BytesPerFrame => SamplesPerFrame * Channels * BitsPerSample / 8;

    public async Task StartAsync(Func<byte[], Task> onAudioFrame, CancellationToken cancellationToken)
    {
        // Ends a running session first, so a second start leaves no recorder, player or loop
        // behind.
        await StopAsync();

        var status = await MainThread.InvokeOnMainThreadAsync(() => Permissions.RequestAsync<Permissions.Microphone>());
        if (status != PermissionStatus.Granted)
        {
            throw new InvalidOperationException("Microphone permission is required for calls.");
        }

        // At least four frames (2560 bytes), or the platform minimum when that is larger.
        var recordBufferSize = Math.Max(AudioRecord.GetMinBufferSize(SampleRate, ChannelIn.Mono, Encoding.Pcm16bit), BytesPerFrame * 4);
        var playBufferSize = Math.Max(AudioTrack.GetMinBufferSize(SampleRate, ChannelOut.Mono, Encoding.Pcm16bit), BytesPerFrame * 4);

        var recorder = new AudioRecord(AudioSource.VoiceCommunication, SampleRate, ChannelIn.Mono, Encoding.Pcm16bit, recordBufferSize);
        _player = new AudioTrack(Android.Media.Stream.VoiceCall, SampleRate, ChannelOut.Mono, Encoding.Pcm16bit, playBufferSize, AudioTrackMode.Stream);
        _player.Play();
        recorder.StartRecording();
        _recorder = recorder;

        _captureCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = _captureCts.Token;
        // The loop gets the local recorder, so StopAsync clearing the field doesn't reach it.
        _captureTask = Task.Run(() => CaptureLoopAsync(recorder, onAudioFrame, token));
    }

    async Task CaptureLoopAsync(AudioRecord recorder, Func<byte[], Task> onAudioFrame, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // A fresh array each frame, so one handed to the callback is never overwritten by the
            // next read.
            var frame = new byte[BytesPerFrame];
            var read = 0;
            while (read < frame.Length)
            {
                var count = recorder.Read(frame, read, frame.Length - read);
                // Reads may be partial and the frame fills over several calls; zero or a negative
                // error code ends capture quietly.
                if (count <= 0)
                {
                    return;
                }

                read += count;
            }

            // No frame goes out once stop was requested.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            try
            {
                await onAudioFrame(frame);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Audio frame handler failed: {ex.Message}");
            }
        }
    }

    public ValueTask QueuePlaybackAsync(byte[] pcmFrame, CancellationToken cancellationToken)
    {
        if (!cancellationToken.IsCancellationRequested)
        {
            // With no session started the frame is dropped.
            _player?.Write(pcmFrame, 0, pcmFrame.Length);
        }

        return ValueTask.CompletedTask;
    }

    public async Task StopAsync()
    {
        _captureCts?.Cancel();
        _recorder?.Stop();

        if (_captureTask is not null)
        {
            try { await _captureTask; } catch { }
        }

        _recorder?.Release();
        _player?.Stop();
        _player?.Release();
        _captureCts?.Dispose();

        _recorder = null;
        _player = null;
        _captureCts = null;
        _captureTask = null;
    }
}
