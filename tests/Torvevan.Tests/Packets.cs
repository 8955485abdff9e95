using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Torvevan.Tests
{
    /// <summary>
    /// Test helper: collects the packets a library callback receives. Waiting is asynchronous, so
    /// no test thread blocks while the library delivers packets on the same test context.
    /// </summary>
    public class Packets
    {
        private readonly Channel<byte[]> channel = Channel.CreateUnbounded<byte[]>();

        public void Add(byte[] packet) => channel.Writer.TryWrite(packet);

        public void Clear()
        {
            while (channel.Reader.TryRead(out _))
            {
            }
        }

        /// <summary>The next packet that matches, within 5 s.</summary>
        public async Task<byte[]> Next(Func<byte[], bool> match = null)
        {
            using var timeout = new CancellationTokenSource(5000);
            while (true)
            {
                var packet = await channel.Reader.ReadAsync(timeout.Token);
                if (match == null || match(packet))
                {
                    return packet;
                }
            }
        }
    }
}
