/*
 * Buffers data arriving on a LibUsbDotNet endpoint so that callers can poll a byte count and then
 * read exact lengths. The reader's DataReceived event appends each chunk to a 1 MiB ring buffer on
 * the reader's own thread. BytesToRead and Read take data from that buffer on the caller's side.
 */
using LibUsbDotNet;
using LibUsbDotNet.Main;
using System;
using System.Linq;

namespace MinoNia
{
    public class LibUSBBulkReader
    {
        UsbEndpointReader targetReader;


        public long InterruptCount { get { return _InterruptCount; } }
        long _InterruptCount = 0;
       

        RingBuffer InternalBuffer = new RingBuffer(1048576);

        public LibUSBBulkReader(UsbEndpointReader reader)
        {
            reader.DataReceived += OnRxEndPointData;
            reader.DataReceivedEnabled = true;
            reader.ReadThreadPriority = System.Threading.ThreadPriority.Highest;
            targetReader = reader;
        }

        void OnRxEndPointData(object sender, EndpointDataEventArgs e)
        {
            // Counts events, not bytes.
            _InterruptCount++;
            // Only the first e.Count bytes of the event buffer are valid, so the rest is cut off
            // before storing.
            InternalBuffer.Write(e.Buffer.Take(e.Count).ToArray());
           
        }

        public void Prepare_BulkRead()
        {
            
        }

        public int BytesToRead
        {
            get
            {
                return InternalBuffer.Count;
            }
        }
        public void Read(byte[] buffer, int offset, int count)
        {
            // The read is all or nothing: if fewer than count bytes are buffered, it throws before
            // anything is removed.
            if (InternalBuffer.Count < count) throw new ArgumentOutOfRangeException("Bulk read count out of range.");
            byte[] raw = InternalBuffer.Read(count, false);
            Array.Copy(raw, 0, buffer, offset, count);
        }

    }
}
