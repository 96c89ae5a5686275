/*
 * Keeps the most recent Capacity float levels in a fixed ring, overwriting the oldest, and reads
 * them back by offset from the oldest slot.
 */
namespace AlmeLio.Imaging;

public class AudioHistoryBuffer
{
    private readonly float[] _buffer;
    private int _headIndex;

    public int Capacity { get; }

    public AudioHistoryBuffer(int capacity)
    {
        Capacity = capacity;
        _buffer = new float[capacity];
    }

    public void Add(float level)
    {
        _buffer[_headIndex] = level;
        _headIndex = (_headIndex + 1) % Capacity;
    }

    public float GetOrdered(int offset)
    {
        // With offset 0 this reads the slot Add will overwrite next, which is the oldest level
        // once the ring has filled; slots never written read as 0.
        int index = (_headIndex + offset) % Capacity;
        return _buffer[index];
    }
}
