using System;

/// <summary>
/// Thread-safe byte FIFO of a fixed capacity. Global namespace, so that both TorvevanLib and
/// MinoNia reach it.
/// </summary>
public class RingBuffer
{
    private readonly byte[] buffer;
    private int head = 0;
    private int count = 0;
    private readonly object sync = new object();

    public RingBuffer(int capacity)
    {
        buffer = new byte[capacity];
    }

    public int Count
    {
        get { lock (sync) { return count; } }
    }

    /// <summary>
    /// Appends the bytes; throws when they do not fit.
    /// </summary>
    public void Write(byte[] data)
    {
        lock (sync)
        {
            if (count + data.Length > buffer.Length)
            {
                throw new InvalidOperationException("Ring buffer overflow.");
            }
            int tail = (head + count) % buffer.Length;
            int first = Math.Min(data.Length, buffer.Length - tail);
            Array.Copy(data, 0, buffer, tail, first);
            Array.Copy(data, first, buffer, 0, data.Length - first);
            count += data.Length;
        }
    }

    /// <summary>
    /// Returns the oldest count bytes; with keep false they are taken out of the buffer.
    /// </summary>
    public byte[] Read(int count, bool keep)
    {
        lock (sync)
        {
            if (count > this.count)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }
            var result = new byte[count];
            int first = Math.Min(count, buffer.Length - head);
            Array.Copy(buffer, head, result, 0, first);
            Array.Copy(buffer, 0, result, first, count - first);
            if (!keep)
            {
                head = (head + count) % buffer.Length;
                this.count -= count;
            }
            return result;
        }
    }
}
