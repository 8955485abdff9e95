/*
 * Converts between a structure and its marshalled byte layout by copying through a temporary
 * unmanaged buffer of Marshal.SizeOf bytes. The buffer is freed in finally even when marshalling
 * throws.
 */
using System;
using System.Runtime.InteropServices;

namespace TorvevanLib
{
    public class ByteStructConverter
    {
        public byte[] StructToBytes(object structure)
        {
            // This is the marshalled size, including layout padding, which can differ from the
            // managed size.
            int size = Marshal.SizeOf(structure);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // false because the buffer is freshly allocated and holds no earlier structure to
                // clean up.
                Marshal.StructureToPtr(structure, buffer, false);
                byte[] bytes = new byte[size];
                Marshal.Copy(buffer, bytes, 0, size);
                return bytes;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// bytes must hold at least Marshal.SizeOf(structType) bytes or Marshal.Copy throws; any
        /// bytes past that size are ignored.
        /// </summary>
        public object BytesToStruct(byte[] bytes, Type structType)
        {
            int size = Marshal.SizeOf(structType);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(bytes, 0, buffer, size);
                return Marshal.PtrToStructure(buffer, structType);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
