/*
 * Reads values back out of byte buffers. It handles a variable-length unsigned integer whose low
 * tag bits give its width, and blittable structures marshalled straight from pinned memory. Each
 * pin is released right after its single read.
 */
using System.Runtime.InteropServices;

namespace VALSANO.Reactor
{
    /// <summary>
    /// Parsing data writer class.  Allows performing binary input
    /// operations in a common manner and with basic error handling.
    /// </summary>
    public class ksFixedDataParser
    {

        /// <summary>
        /// Parses an encoded UINT from the buffer.
        /// </summary>
        /// <param name="data">The buffer to parse from.</param>
        /// <param name="offset">The offset of the encoded UINT within the buffer.</param>
        /// <returns>Returns the UINT.</returns>
        public static uint ParseEncodedUInt(byte[] data, ref int offset)
        {
            // Decodes the format written by ksFixedDataWriter.WriteEncodedUInt: low bit 0 means
            // one byte, low bits 01 two bytes, low bits 11 four bytes, with bytes assembled lowest
            // first. Example: bytes 0x21 0x03 give 0x21 (bit 0 set), then 0x0321 = 801 (low bits
            // 01), so the result is 801 >> 2 = 200. offset ends past every byte consumed.
            uint retData = data[offset++];

            if ((retData & 0x01) == 0)
                return (retData >> 1);

            retData += (uint)(data[offset++] << 8);

            if ((retData & 0x03) == 3)
            {
                retData += (uint)(data[offset++] << 16);
                retData += (uint)(data[offset++] << 24);
            }
            // The two- and four-byte forms both carry two tag bits, hence the shift by 2 rather
            // than 1.
            return (retData >> 2);
        }

        /// <summary>
        /// Parses a structure of type T from a buffer
        /// </summary>
        /// <typeparam name="T">The type to cast to.</typeparam>
        /// <param name="inputdata">Buffer to read data from.</param>
        /// <param name="offset">Offset within the buffer to read data from.</param>
        /// <returns></returns>
        public static T ParseFromBytes<T>(byte[] inputdata, int offset)
        {
            // Pinning keeps the garbage collector from moving the array while its raw address is
            // in use; offset is added to that address in bytes.
            GCHandle pinnedbuf = GCHandle.Alloc(inputdata, GCHandleType.Pinned);
            long address = pinnedbuf.AddrOfPinnedObject().ToInt64() + offset;

            T output = (T)Marshal.PtrToStructure(new System.IntPtr(address), typeof(T));
            pinnedbuf.Free();

            return output;
        }

        /// <summary>
        /// Parses a type T from a UINT. 
        /// </summary>
        /// <typeparam name="T">Data type to cast to.</typeparam>
        /// <param name="inputData">Intput data.</param>
        /// <returns></returns>
        public static T ParseFromUInt<T>(uint inputData)
        {
            // The uint is boxed and the box pinned, so its four bytes are reinterpreted as T.
            GCHandle pinneddata = GCHandle.Alloc(inputData, GCHandleType.Pinned);
            long address = pinneddata.AddrOfPinnedObject().ToInt64();

            T output = (T)Marshal.PtrToStructure(new System.IntPtr(address), typeof(T));
            pinneddata.Free();

            return output;
        }
    }
}
