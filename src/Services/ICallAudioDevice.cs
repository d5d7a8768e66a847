/*
 * Describes a call audio device with a fixed PCM frame format. StartAsync hands each captured
 * frame to a callback, QueuePlaybackAsync accepts frames to play, and StopAsync stops the device.
 */
namespace Obrilia.Services;

public interface ICallAudioDevice
{
    int SampleRate { get; }
    int Channels { get; }
    int BitsPerSample { get; }
    int FrameDurationMs { get; }
    int BytesPerFrame { get; }
    int SamplesPerFrame { get; }

    Task StartAsync(
        Func<byte[], Task> onAudioFrame,
        CancellationToken cancellationToken);

    ValueTask QueuePlaybackAsync(
        byte[] pcmFrame,
        CancellationToken cancellationToken);

    Task StopAsync();
}
