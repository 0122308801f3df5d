/*
 * Writes blittable values into byte buffers by pinning the array and marshalling the value to an
 * address. On top of that it builds a one-, two- or four-byte tagged encoding of unsigned
 * integers. Both methods return the number of bytes written, or -1 when the value does not fit,
 * and the caller advances its own offset.
 */
using System.Runtime.InteropServices;

namespace VALSANO.Reactor
{
    /// <summary>
    /// Writing data writer class.  Allows performing binary output
    /// operations in a common manner and with basic error handling.
    /// </summary>
    public class ksFixedDataWriter
    {
        /// <summary>
        /// Largest value for each width: 7 payload bits after a one-bit tag, then 14 and 30 bits
        /// after a two-bit tag.
        /// </summary>
        public const uint ENCODE_1BYTE = 0x7F;
        public const uint ENCODE_2BYTE = 0x3FFF;
        public const uint ENCODE_4BYTE = 0x3FFFFFFF;

        public static int WriteEncodedUInt(byte[] output, int spaceAvailable, int offset, uint value)
        {
            if (value <= ENCODE_1BYTE)
            {
                // Example: 5 becomes 10 (0x0A); the clear low bit tells the parser to read one
                // byte.
                value <<= 1;

                if (WriteData(output, spaceAvailable, offset, (byte)value) != -1)
                    return 1;
            }
            else if (value <= ENCODE_2BYTE)
            {
                // Example: 200 becomes 800, and tag 1 makes 801 (0x0321), written as a ushort.
                value <<= 2;
                value++;

                if (WriteData(output, spaceAvailable, offset, (ushort)value) != -1)
                    return 2;
            }
            else if (value <= ENCODE_4BYTE)
            {
                // Example: 16384 becomes 65536, and tag 3 makes 65539 (0x00010003), written as a
                // uint.
                value <<= 2;
                value += 3;

                if (WriteData(output, spaceAvailable, offset, (uint)value) != -1)
                    return 4;
            }

            // Reached when the value exceeds ENCODE_4BYTE or when the chosen width does not fit in
            // the buffer.
            return -1;
        }

        /// <summary>
        /// Writes data of type T to the provided output buffer.
        /// </summary>
        /// <typeparam name="T">The type of data to write.</typeparam>
        /// <param name="output">The buffer to write the data to.</param>
        /// <param name="spaceAvailable">The number of bytes available in the buffer.</param>
        /// <param name="offset">The start of where to write data within the buffer.</param>
        /// <param name="data">The data to write to the buffer.</param>
        /// <returns></returns>
        public static int WriteData<T>(byte[] output, int spaceAvailable, int offset, T data) where T : struct
        {
            int bytesWritten = Marshal.SizeOf(typeof(T));

            // spaceAvailable acts as the end index of the writable region. The value must end at
            // or before it, and that end must itself lie inside the array.
            if (offset + bytesWritten > spaceAvailable || spaceAvailable > output.Length)
            {
                bytesWritten = -1;
            }
            else
            {
                GCHandle pinnedBuf = GCHandle.Alloc(output, GCHandleType.Pinned);
                System.IntPtr pinnedAddr = pinnedBuf.AddrOfPinnedObject();
                System.IntPtr newAddr = new System.IntPtr(pinnedAddr.ToInt64() + offset);
                // false: the destination holds no earlier structure whose contents would need
                // freeing first.
                Marshal.StructureToPtr(data, newAddr, false);
                pinnedBuf.Free();
            }

            return bytesWritten;
        }
    }
}
