/*
 * Adds awaitable exact-length reads to SerialPort. The base stream may return fewer bytes per
 * call, so the read loops until count bytes have arrived.
 */
using System;
using System.Threading.Tasks;

namespace MinoNia
{
    public static class SerialPortExtensions
    {
        public static async Task ReadAsync(this System.IO.Ports.SerialPort serialPort, byte[] buffer, int offset, int count)
        {
            int quedanPorLeer = count;
            byte[] temp = new byte[count];
            while (quedanPorLeer > 0)
            {
                int leidos = await serialPort.BaseStream.ReadAsync(temp, 0, quedanPorLeer);
                // Each chunk lands right after the bytes already read. For example, with count 10
                // and a first read of 4, the next chunk starts at offset + 4.
                Array.Copy(temp, 0, buffer, offset + count - quedanPorLeer, leidos);
                quedanPorLeer -= leidos;
            }
        }
        public static async Task<byte[]> ReadAsync(this System.IO.Ports.SerialPort serialPort, int count)
        {
            byte[] datos = new byte[count];
            await serialPort.ReadAsync(datos, 0, count);
            return datos;
        }

    }
}
