/*
 * Reorders received audio frames by sequence number and releases them one at a time, in order.
 * When the expected frame is still missing after enough later frames have arrived, it fills the
 * gap with silence. Every member takes the same lock, so a network receive path can call Add while
 * a playback loop calls TryTakeNext. The first sequence added sets the starting point, and Clear
 * resets both the frames and that starting point.
 */
namespace Obrilia.Services;

public sealed class CallJitterBuffer
{
    private readonly SortedDictionary<uint, byte[]> _frames = [];
    private readonly object _sync = new();
    private uint? _expectedSequence;

    public int Count
    {
        get
        {
            lock (_sync)
            {
                return _frames.Count;
            }
        }
    }

    public void Add(uint sequence, byte[] frame)
    {
        lock (_sync)
        {
            // The first frame after construction or Clear fixes the expected sequence. Frames
            // older than it arrive too late and are dropped, and for a duplicate sequence the
            // first copy is kept.
            _expectedSequence ??= sequence;
            if (_expectedSequence.HasValue && sequence < _expectedSequence.Value)
            {
                return;
            }

            if (!_frames.ContainsKey(sequence))
            {
                _frames[sequence] = frame;
            }
        }
    }

    public bool TryTakeNext(int startupFrames, int silenceFrameSize, out byte[] frame)
    {
        lock (_sync)
        {
            frame = [];
            if (!_expectedSequence.HasValue)
            {
                return false;
            }

            if (_frames.TryGetValue(_expectedSequence.Value, out var matchingFrame))
            {
                _frames.Remove(_expectedSequence.Value);
                _expectedSequence = _expectedSequence.Value + 1;
                frame = matchingFrame;
                return true;
            }

            // If 10 is expected but only 11, 12 and 13 are buffered and startupFrames is 3, a
            // zeroed frame is returned and 11 becomes the expected sequence. With fewer frames
            // buffered, the method returns false and keeps waiting for 10.
            if (_frames.Count >= startupFrames)
            {
                _expectedSequence = _expectedSequence.Value + 1;
                frame = new byte[silenceFrameSize];
                return true;
            }

            return false;
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            _frames.Clear();
            _expectedSequence = null;
        }
    }
}
