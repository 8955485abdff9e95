/*
 * Two readers buffer incoming bytes in an internal ring buffer, so callers can check BytesToRead
 * and then copy out an exact count with Read. The LibUSB reader fills its buffer from the
 * endpoint's DataReceived event and signals a shared semaphore. The serial reader fills its buffer
 * only when Prepare_BulkRead is called, so callers must call it before checking BytesToRead. Read
 * throws if fewer bytes are buffered than requested.
 */
using System;
using System.Linq;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using LibUsbDotNet.LibUsb;
using System.Threading;
using System.IO.Ports;

namespace TorvevanLib
{
    public class LibUSBBulkReader
    {
        /// <summary>
        /// Counts DataReceived events, not bytes.
        /// </summary>
        private long _InterruptCount = 0;
        private UsbEndpointReader targetReader;
        private SemaphoreSlim Notifier;
        public long InterruptCount { get { return _InterruptCount; } }
        RingBuffer InternalBuffer = new RingBuffer(1048576);

        public LibUSBBulkReader(UsbEndpointReader reader, SemaphoreSlim notifier)
        {
            Notifier = notifier;
            reader.DataReceived += OnRxEndPointData;
            reader.DataReceivedEnabled = true;
            reader.ReadThreadPriority = System.Threading.ThreadPriority.Highest;
            targetReader = reader;
        }

        /// <summary>
        /// Runs on the endpoint reader's read thread, which the constructor sets to Highest
        /// priority.
        /// </summary>
        private void OnRxEndPointData(object sender, EndpointDataEventArgs e)
        {
            _InterruptCount++;
            // e.Buffer can be larger than the received data, so only the first e.Count bytes are
            // stored.
            InternalBuffer.Write(e.Buffer.Take(e.Count).ToArray());
            // Releases only when no signal is pending, so a burst of packets wakes a waiting
            // consumer once instead of adding one count per packet.
            if (Notifier.CurrentCount == 0)
            {
                Notifier.Release();
            }
        }

        /// <summary>
        /// Left empty because OnRxEndPointData already fills the buffer as data arrives.
        /// </summary>
        public void Prepare_BulkRead()
        {
          
        }

        public int BytesToRead
        {
            get { return InternalBuffer.Count; }
        }

        public void Read(byte[] buffer, int offset, int count)
        {
            if (InternalBuffer.Count < count)
            {
                throw new ArgumentOutOfRangeException("Bulk read count out of range.");
            }
            Array.Copy(InternalBuffer.Read(count, false), 0, buffer, offset, count);
        }
    }

    public class SerialPortBulkReader
    {
        SerialPort targetPort;
        RingBuffer InternalBuffer = new RingBuffer(1048576);
        int InternalBuffer_p_in = 0;
        int InternalBuffer_p_out = 0;

        public SerialPortBulkReader(SerialPort sp)
        {
            targetPort = sp;
        }

        public void Prepare_BulkRead()
        {
            // Reads only what the driver reports as available. BaseStream.Read may return fewer
            // bytes, so only the returned count is stored.
            int buflen = targetPort.BytesToRead;
            byte[] tmp = new byte[buflen];
            buflen = targetPort.BaseStream.Read(tmp, 0, buflen);
            InternalBuffer.Write(tmp.Take(buflen).ToArray());
        }

        public int BytesToRead
        {
            get { return InternalBuffer.Count; }
        }

        public void Read(byte[] buffer, int offset, int count)
        {
            if (InternalBuffer.Count < count)
            {
                throw new ArgumentOutOfRangeException("Bulk read count out of range.");
            }

            Array.Copy(InternalBuffer.Read(count, false), 0, buffer, offset, count);
        }
    }
}
