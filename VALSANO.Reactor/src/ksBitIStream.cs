/*
 * Reads values back from a byte list, most significant bit first, in the layout ksBitOStream
 * writes. ReadBits and ReadBits64 advance a cursor made of a byte offset and a bit index. The
 * encoded readers put a 2-bit size tag in front: tags 3, 2, 1 and 0 select 6, 10, 16 or 32 bits
 * for 32-bit values and 14, 26, 38 or 64 bits for 64-bit values. Signed values are stored biased
 * by their range's minimum. The seek methods move the cursor, and all but SeekBit snap it to a
 * byte boundary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALSANO.Reactor
{
    public class ksBitIStream
    {
        private IList<byte> m_data;
        /// <summary>
        /// Index of the next bit in the current byte, 7 being the most significant; it wraps back
        /// to 7 and advances m_offset once the byte is used up.
        /// </summary>
        private int m_curBit;
        private int m_offset;

        public ksBitIStream(IList<byte> data)
        {
            m_data = data;
            m_curBit = 7;
            m_offset = 0;
        }

        public uint ReadBits(int bits)
        {
            uint result = 0;
            ReadBits(ref result, bits);
            return result;
        }

        public ulong ReadBits64(int bits)
        {
            ulong result = 0;
            ReadBits64(ref result, bits);
            return result;
        }

        private void ReadBits(ref uint output, int bits)
        {
            // When the read fits in the current byte, the bits are shifted down and masked: with
            // m_curBit 7 and bits 3, the top three bits are taken by shifting right 5.
            if (bits <= m_curBit + 1)
            {
                // output is added to, not assigned, so a split read fills the low bits left free
                // by the preceding shift.
                output += (uint)(m_data[m_offset] >> (m_curBit - bits + 1) & ((1 << bits) - 1));
                m_curBit -= bits;

                if (m_curBit < 0)
                {
                    m_curBit = 7;
                    m_offset++;
                }
            }
            else
            {
                // Otherwise the rest of the current byte is read first. The cursor is then on a
                // byte boundary, so the next call takes 8 bits if more than 8 remain and all of
                // them otherwise, and the shift makes room for exactly that. For 20 bits from a
                // fresh byte: read 8, shift 8, read 8, shift 4, read 4.
                int i = m_curBit + 1;
                ReadBits(ref output, i);

                output <<= bits - i > 7 ? 8 : bits - i;
                ReadBits(ref output, bits - i);
            }
        }

        /// <summary>
        /// Same algorithm as ReadBits, with a 64-bit accumulator.
        /// </summary>
        private void ReadBits64(ref ulong output, int bits)
        {
            if (bits <= m_curBit + 1)
            {
                output += (ulong)(m_data[m_offset] >> (m_curBit - bits + 1) & ((1 << bits) - 1));
                m_curBit -= bits;

                if (m_curBit < 0)
                {
                    m_curBit = 7;
                    m_offset++;
                }
            }
            else
            {
                int i = m_curBit + 1;
                ReadBits64(ref output, i);

                output <<= bits - i > 7 ? 8 : bits - i;
                ReadBits64(ref output, bits - i);
            }
        }

        public uint ReadEncodedUInt()
        {
            uint result = 0;
            uint flag = 0;
            // The tag selects the payload width; a smaller tag means a wider field.
            ReadBits(ref flag, 2);

            switch (flag)
            {
                case 0:
                    ReadBits(ref result, 32);
                    break;
                case 1:
                    ReadBits(ref result, 16);
                    break;
                case 2:
                    ReadBits(ref result, 10);
                    break;
                case 3:
                    ReadBits(ref result, 6);
                    break;
                default: break;
            }

            return result;
        }

        public int ReadEncodedInt()
        {
            uint val = 0;
            int result = 0;
            uint flag = 0;

            ReadBits(ref flag, 2);
            switch (flag)
            {
                case 0:
                    ReadBits(ref val, 32);
                    // Each case undoes the writer's bias by adding the range minimum: tag 3 with
                    // payload 27 gives 27 - 32 = -5.
                    result = (int)val + int.MinValue;
                    break;
                case 1:
                    ReadBits(ref val, 16);
                    result = (int)val + short.MinValue;
                    break;
                case 2:
                    ReadBits(ref val, 10);
                    result = (int)val - 512;
                    break;
                case 3:
                    ReadBits(ref val, 6);
                    result = (int)val - 32;
                    break;
                default: break;
            }

            return result;
        }

        public ulong ReadEncodedULong()
        {
            ulong result = 0;
            uint flag = 0;
            ReadBits(ref flag, 2);

            switch (flag)
            {
                case 0:
                    ReadBits64(ref result, 64);
                    break;
                case 1:
                    ReadBits64(ref result, 38);
                    break;
                case 2:
                    ReadBits64(ref result, 26);
                    break;
                case 3:
                    ReadBits64(ref result, 14);
                    break;
                default: break;
            }

            return result;
        }

        public long ReadEncodedLong()
        {
            ulong val = 0;
            long result = 0;
            uint flag = 0;

            ReadBits(ref flag, 2);
            switch (flag)
            {
                case 0:
                    ReadBits64(ref val, 64);
                    result = (long)val + long.MinValue;
                    break;
                case 1:
                    ReadBits64(ref val, 38);
                    result = (long)val - (1L << 37);
                    break;
                case 2:
                    ReadBits64(ref val, 26);
                    result = (long)val - (1L << 25);
                    break;
                case 3:
                    ReadBits64(ref val, 14);
                    result = (long)val - (1L << 13);
                    break;
                default: break;
            }

            return result;
        }

        public string ReadEncodedString()
        {
            // The length is checked against the whole bytes left after the cursor before
            // allocating, so a length that is too large throws ArgumentOutOfRangeException.
            byte[] data = new byte[CheckLength(ReadEncodedUInt(), 8)];

            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)ReadBits(8);
            }

            return Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// A length read from the stream is refused before anything is allocated when it is below
        /// -1 (a null array) or needs more bits than the stream has left after the cursor.
        /// </summary>
        internal int CheckLength(long length, int bitsPerItem)
        {
            long remainingBits = (long)m_data.Count * 8 - GetBitPosition();
            if (length < -1 || length * bitsPerItem > remainingBits)
            {
                throw new ArgumentOutOfRangeException(nameof(length),
                    "Length exceeds the remaining stream data.");
            }
            return (int)length;
        }

        public ksMultiType ReadMultiType()
        {
            ksMultiType result = new ksMultiType();
            MultiTypeSerializer.Deserialize(result, this);
            return result;
        }

        public void Align()
        {
            // Already on a byte boundary, so nothing is skipped.
            if (m_curBit == 7)
                return;

            m_curBit = 7;
            m_offset++;
        }

        public void SeekOffset(int offset)
        {
            m_offset += offset;
            // A negative result is clamped to 0, and the bit index goes back to the start of the
            // byte.
            m_offset = Math.Max(m_offset, 0);
            m_curBit = 7;
        }

        public void Seek(int position)
        {
            m_offset = position;
            m_offset = Math.Max(m_offset, 0);
            m_curBit = 7;
        }

        /// <summary>
        /// Bit 10 lands on byte 1 with m_curBit 5, two bits into that byte; negative input clamps
        /// to bit 0.
        /// </summary>
        public void SeekBit(int bit)
        {
            bit = Math.Max(bit, 0);
            m_offset = bit / 8;
            m_curBit = 7 - (bit % 8);
        }

        public int GetPosition()
        {
            return m_offset;
        }

        public int GetBitPosition()
        {
            return m_offset * 8 + (7 - m_curBit);
        }

        /// <summary>
        /// Counts bytes from the current offset, including one that is partly read.
        /// </summary>
        public int GetRemaining()
        {
            return m_data.Count() - m_offset;
        }
    }
}
