// Part of the headless MAUI stand-in (stubs/Maui): Android.Media AudioRecord/AudioTrack over the device's raw 16-bit PCM files.
using System.Diagnostics;
using Microsoft.Maui.Stubs;

namespace Android.Media;

/// <summary>
/// AudioRecord replays a raw 16-bit mono PCM file at real-time pace, and AudioTrack appends the
/// bytes written to it to a file, where Android's classes drive the audio hardware. Unlike Android,
/// neither GetMinBufferSize queries the device: both return one twenty-fifth of a second of mono
/// 16-bit audio.
/// </summary>
public enum AudioSource { Mic = 1, VoiceCommunication = 7 }
public enum ChannelIn { Mono = 16 }
public enum ChannelOut { Mono = 4 }
public enum Encoding { Pcm16bit = 2 }
public enum Stream { VoiceCall = 0 }
public enum AudioTrackMode { Stream = 1 }

/// <summary>Reads DeviceHost.MicrophoneFile, paced in real time; silence when there is none or it has ended.</summary>
public class AudioRecord
{
    readonly int _bytesPerSecond;
    readonly object _gate = new();
    FileStream? _file;
    Stopwatch? _clock;
    long _delivered;

    /// <summary>
    /// Only the sample rate is used. The source, channel, format and buffer size are ignored and
    /// mono 16-bit is assumed, where Android honours them.
    /// </summary>
    public AudioRecord(AudioSource audioSource, int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat, int bufferSizeInBytes)
        => _bytesPerSecond = sampleRateInHz * 2;

    public static int GetMinBufferSize(int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat) => sampleRateInHz * 2 / 25;

    public void StartRecording()
    {
        lock (_gate)
        {
            var path = DeviceHost.MicrophoneFile;
            _file = path != null && File.Exists(path) ? new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) : null;
            _clock = Stopwatch.StartNew();
            _delivered = 0;
        }
    }

    /// <summary>Blocks until the requested bytes would have been captured; returns the count, or -3 when not recording.</summary>
    public int Read(byte[] audioData, int offsetInBytes, int sizeInBytes)
    {
        var clock = _clock;
        if (clock == null)
            return -3;
        var due = (_delivered + sizeInBytes) * 1000 / _bytesPerSecond - clock.ElapsedMilliseconds;
        if (due > 0)
            Thread.Sleep((int)due);
        lock (_gate)
        {
            if (_clock == null)
                return -3;
            var read = 0;
            while (_file != null && read < sizeInBytes)
            {
                var n = _file.Read(audioData, offsetInBytes + read, sizeInBytes - read);
                if (n == 0) break;
                read += n;
            }
            Array.Clear(audioData, offsetInBytes + read, sizeInBytes - read);
            _delivered += sizeInBytes;
            return sizeInBytes;
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _clock = null;
            _file?.Dispose();
            _file = null;
        }
    }

    public void Release() => Stop();
}

/// <summary>Appends what is written to DeviceHost.SpeakerFile, blocking once it runs a buffer ahead of real time.</summary>
public class AudioTrack
{
    readonly int _bytesPerSecond;
    readonly int _bufferSize;
    readonly object _gate = new();
    FileStream? _file;
    Stopwatch? _clock;
    long _written;

    public AudioTrack(Stream streamType, int sampleRateInHz, ChannelOut channelConfig, Encoding audioFormat, int bufferSizeInBytes, AudioTrackMode mode)
    {
        _bytesPerSecond = sampleRateInHz * 2;
        _bufferSize = bufferSizeInBytes;
    }

    public static int GetMinBufferSize(int sampleRateInHz, ChannelOut channelConfig, Encoding audioFormat) => sampleRateInHz * 2 / 25;

    public void Play()
    {
        lock (_gate)
        {
            var path = DeviceHost.SpeakerFile;
            _file = path != null ? new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite) : null;
            _clock = Stopwatch.StartNew();
            _written = 0;
        }
    }

    /// <summary>Returns the bytes written, or -3 when not playing.</summary>
    public int Write(byte[] audioData, int offsetInBytes, int sizeInBytes)
    {
        var clock = _clock;
        if (clock == null)
            return -3;
        var ahead = (_written - _bufferSize) * 1000 / _bytesPerSecond - clock.ElapsedMilliseconds;
        if (ahead > 0)
            Thread.Sleep((int)ahead);
        lock (_gate)
        {
            if (_clock == null)
                return -3;
            _file?.Write(audioData, offsetInBytes, sizeInBytes);
            _file?.Flush();
            _written += sizeInBytes;
            return sizeInBytes;
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _clock = null;
            _file?.Dispose();
            _file = null;
        }
    }

    public void Release() => Stop();
}
