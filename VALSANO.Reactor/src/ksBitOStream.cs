/*
 * Packs values into a byte list most significant bit first, matching ksBitIStream. WriteBits and
 * WriteBits64 append zero bytes as the cursor reaches the end, OR the bits in, and split a value
 * that crosses a byte boundary. The WriteEncodedValue overloads pick the smallest of four widths
 * and write a 2-bit tag before the payload. Signed values are biased to be non-negative, and
 * strings are written as a UTF-8 byte count followed by the bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VALSANO.Reactor
{
    public class ksBitOStream
    {
        private List<byte> m_buffer;
        private int m_curBit;
        private int m_offset;

        public ksBitOStream(List<byte> buffer)
        {
            m_buffer = buffer;
            m_curBit = 7;
            m_offset = 0;
        }

        public void WriteBits(uint input, int bits)
        {
            // Widths above 32 are capped, so only up to 32 bits are written here.
            bits = Math.Min(bits, 32);

            if (bits <= m_curBit + 1)
            {
                // Capacity is set to twice the current offset before the zero bytes this write
                // needs are appended.
                if (m_offset >= m_buffer.Capacity)
                {
                    m_buffer.Capacity = m_offset * 2;
                }

                while (m_offset >= m_buffer.Count)
                {
                    m_buffer.Add(0);
                }

                // Bits are ORed into the byte, so writing again at a position after a seek
                // combines with what is there rather than replacing it. With m_curBit 7 and bits
                // 3, the value shifts left 5 into the top three bits.
                m_buffer[m_offset] |= (byte)(input << (m_curBit - bits + 1) & 0xFF);
                m_curBit -= bits;

                if (m_curBit < 0)
                {
                    m_curBit = 7;
                    m_offset++;
                }
            }
            else
            {
                // A value wider than the space left is split: its top i bits fill the current
                // byte, then the low bits are written from the next boundary, splitting again if
                // more than 8 remain.
                int i = m_curBit + 1;
                WriteBits(input >> (bits - i) & 0xFF, i);
                WriteBits(input, bits - i);
            }
        }

        public void WriteBits64(ulong input, int bits)
        {
            bits = Math.Min(bits, 64);

            if (bits <= m_curBit + 1)
            {
                if (m_offset >= m_buffer.Capacity)
                {
                    m_buffer.Capacity = m_offset * 2;
                }

                while (m_offset >= m_buffer.Count)
                {
                    m_buffer.Add(0);
                }

                m_buffer[m_offset] |= (byte)(input << (m_curBit - bits + 1) & 0xFF);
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
                WriteBits64(input >> (bits - i) & 0xFF, i);
                WriteBits64(input, bits - i);
            }
        }

        /// <summary>
        /// 100 is above 63 and at most 1023, so it takes tag 2 plus 10 bits, 12 bits in all.
        /// </summary>
        public void WriteEncodedValue(uint input)
        {
            if (input <= 63)
            {
                WriteBits(0x3, 2);
                WriteBits(input, 6);
            }
            else if (input <= 1023)
            {
                WriteBits(0x2, 2);
                WriteBits(input, 10);
            }
            else if (input <= 65535)
            {
                WriteBits(0x1, 2);
                WriteBits(input, 16);
            }
            else
            {
                WriteBits(0, 2);
                WriteBits(input, 32);
            }
        }

        public void WriteEncodedValue(int input)
        {
            // Values are shifted by the range minimum so the payload is non-negative: -5 becomes
            // 27 under tag 3 and takes 8 bits.
            if (input >= -32 && input <= 31)
            {
                input -= -32;
                WriteBits(0x3, 2);
                WriteBits((uint)input, 6);
            }
            else if (input >= -512 && input <= 511)
            {
                input -= -512;
                WriteBits(0x2, 2);
                WriteBits((uint)input, 10);
            }
            else if (input >= short.MinValue && input <= short.MaxValue)
            {
                input -= short.MinValue;
                WriteBits(0x1, 2);
                WriteBits((uint)input, 16);
            }
            else
            {
                input -= int.MinValue;
                WriteBits(0, 2);
                WriteBits((uint)input, 32);
            }
        }

        public void WriteEncodedValue(ulong input)
        {
            // The limits are 2^14-1, 2^26-1 and 2^38-1, matching the 14, 26 and 38-bit payloads
            // ReadEncodedULong reads back.
            if (input <= 16383)
            {
                WriteBits(0x3, 2);
                WriteBits64(input, 14);
            }
            else if (input <= 67108863)
            {
                WriteBits(0x2, 2);
                WriteBits64(input, 26);
            }
            else if (input <= (ulong)(1L << 38) - 1)
            {
                WriteBits(0x1, 2);
                WriteBits64(input, 38);
            }
            else
            {
                WriteBits(0, 2);
                WriteBits64(input, 64);
            }
        }

        public void WriteEncodedValue(long input)
        {
            if (input >= -8192 && input <= 8191)
            {
                input -= -8192;
                WriteBits(0x3, 2);
                WriteBits64((ulong)input, 14);
            }
            else if (input >= -33554432 && input <= 33554431)
            {
                input -= -33554432;
                WriteBits(0x2, 2);
                WriteBits64((ulong)input, 26);
            }
            else if (input >= -(1L << 37) && input <= (1L << 37) - 1)
            {
                input -= -(1L << 37);
                WriteBits(0x1, 2);
                WriteBits64((ulong)input, 38);
            }
            else
            {
                input -= long.MinValue;
                WriteBits(0, 2);
                WriteBits64((ulong)input, 64);
            }
        }

        public void WriteEncodedValue(string input)
        {
            if (input == null)
            {
                // null is written as an empty string: a length of 0 in 8 bits and no bytes.
                input = "";
            }

            byte[] bytes = Encoding.UTF8.GetBytes(input);
            // The length counts UTF-8 bytes, not characters.
            WriteEncodedValue((uint)bytes.Length);

            foreach (byte b in bytes)
            {
                WriteBits(b, 8);
            }
        }

        public void WriteMultiType(ksMultiType input)
        {
            MultiTypeSerializer.Serialize(input, this);
        }

        public void Align()
        {
            if (m_curBit == 7)
                return;

            // The rest of the current byte is skipped, not written.
            m_curBit = 7;
            m_offset++;
        }

        public void SeekOffset(int offset)
        {
            m_offset += offset;
            m_offset = Math.Max(m_offset, 0);
            m_curBit = 7;
        }

        public void Seek(int position)
        {
            // Seeking only moves the cursor: the list is not truncated, and later writes OR into
            // any bytes already there.
            m_offset = position;
            m_offset = Math.Max(m_offset, 0);
            m_curBit = 7;
        }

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
    }
}
