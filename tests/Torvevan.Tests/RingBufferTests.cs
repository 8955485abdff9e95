/*
 * Checks that bytes written into an eight-byte ring buffer come out in the order they were written
 * after a write wraps past its end.
 */
using System.Linq;
using Xunit;

namespace Torvevan.Tests
{
    public class RingBufferTests
    {
        [Fact]
        public void BytesComeOutInOrderAcrossTheWrap()
        {
            var ring = new RingBuffer(8);
            ring.Write(new byte[] { 1, 2, 3, 4, 5, 6 });
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, ring.Read(4, false));
            ring.Write(new byte[] { 7, 8, 9, 10, 11 });
            Assert.Equal(7, ring.Count);
            // Reading with true leaves the bytes in place, so the next read of 7 starts again at
            // 5.
            Assert.Equal(new byte[] { 5, 6, 7 }, ring.Read(3, true));
            Assert.Equal(Enumerable.Range(5, 7).Select(i => (byte)i).ToArray(), ring.Read(7, false));
            Assert.Equal(0, ring.Count);
        }
    }
}
