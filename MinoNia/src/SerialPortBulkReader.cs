/*
 * Copies whatever a serial port has pending into a 1 MiB ring buffer on each Prepare_BulkRead
 * call. Data therefore has to be pulled in that way before BytesToRead and Read can see it.
 */
using System;
using System.Linq;

namespace MinoNia
{
    /// <summary>
    /// Buffered Serial Reader.
    /// </summary>
    public class SerialPortBulkReader
    {
        System.IO.Ports.SerialPort targetPort;


        RingBuffer InternalBuffer  = new RingBuffer(1048576);

        int InternalBuffer_p_in = 0;
        int InternalBuffer_p_out = 0;


        public SerialPortBulkReader(System.IO.Ports.SerialPort sp)
        {
            targetPort = sp;
        }
        public void Prepare_BulkRead()
        {
            int readBytes = targetPort.BytesToRead;

            byte[] readBuffer = new byte[readBytes];
            // The stream may return fewer bytes than requested, so only the returned count is
            // stored.
            readBytes = targetPort.BaseStream.Read(readBuffer, 0, readBytes);
            InternalBuffer.Write(readBuffer.Take(readBytes).ToArray());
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
            // If fewer than count bytes are buffered, this throws and leaves the buffer unchanged.
            if (InternalBuffer.Count < count) throw new ArgumentOutOfRangeException("Bulk read count out of range.");
            byte[] raw = InternalBuffer.Read(count, false);
            Array.Copy(raw, 0, buffer, offset, count);
        }
    }

}
