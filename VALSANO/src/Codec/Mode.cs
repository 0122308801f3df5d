/*
 * Holds per-row summaries of fixed-size binary records and the readers that build them. BlockState
 * stores flag and bit-length bytes and answers per-bit questions in two layouts chosen by Mode.
 * When Mode is 58, PrimaryBuffer has one flag byte per row and PackedRowBytes one bit length per
 * 4-byte column. For any other Mode, each row owns a 10-byte block of one flag byte and nine cell
 * bytes. BlockReader.ReadPlanes fills the one-byte-per-row form and ReadSparsePlanes the
 * 10-byte-block form, each reading from a BinaryReader; RowCount and Mode must be set before
 * either runs.
 */
using System;

namespace Codec
{
	internal class BlockState
	{
        public byte[] PrimaryBuffer;
        public byte[] PackedRowBytes;
        public int Mode;
        public int RowCount;
        public const int WideStructSize = 58;
        private int wideStructActualSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(EntityTransformUpdate));
        public const int NarrowStructSize = 42;
        private int narrowStructActualSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(SlotUpdate));
        public const int HeaderBitCount = 8;
        public const int WideModeFlag = 58;
        public const int TwelveBitBoundary = 12;
        public const int TenStride = 10;
        public const int ThreeChannelCount = 3;
        public const int SixBitLimit = 6;
        public const int EighteenBitLimit = 18;
        public const int LowBitMask = 63;
        public const int SlotZero = 0;
        public const int SlotOne = 1;
        public const int SlotTwo = 2;
        public const int SlotThree = 3;
        public const int SlotFour = 4;
        public const int SlotFive = 5;
        public const int SlotSix = 6;
        public const int SlotSeven = 7;

        public BlockState()
        {
            Mode = 0;
            RowCount = 0;
            // Fails at construction if either record type's unmanaged size, as given by
            // Marshal.SizeOf, differs from WideStructSize or NarrowStructSize.
            if (WideStructSize != wideStructActualSize || NarrowStructSize != narrowStructActualSize)
            {
                throw new System.Exception(
                    "Size of fixed point objects incompatible with handler.");
            }
        }

        public void Allocate(int mode, int rowCount)
        {
            Mode = mode;
            RowCount = rowCount;
            PrimaryBuffer = new byte[rowCount];
            // Allocates ceil(mode / 4) - 1 column entries. Example: mode 58 gives 15 - 1 = 14 and
            // mode 42 gives 11 - 1 = 10; ReadPlanes later replaces this array with ceil(mode / 4)
            // entries.
            PackedRowBytes = new byte[((mode / 4) + ((mode % 4) == 0 ? 0 : 1)) - 1];
        }

        /// <summary>
        /// Returns true when the flag that covers this bit is zero.
        /// </summary>
        public bool IsBitClear(int row, int bit)
        {
            byte flags;
            int flag;
            // Here bits below 8 are never clear. Each later group of four bits maps to one flag of
            // the row's byte: 8-11 to bit 1, 12-15 to bit 2, 16-19 to bit 3, 20-23 to bit 5, 24-27
            // to bit 6 and 28-31 to bit 7, skipping bit 4. Bits from 32 up keep flag 1 and are
            // never clear.
            if (Mode == WideStructSize)
            {
                if (bit < 8)
                {
                    return false;
                }
                flags = PrimaryBuffer[row];
                flag = 1;
                if (bit < 12)
                {
                    flag = (flags >> 1) & 1;
                }
                else if (bit < 16)
                {
                    flag = (flags >> 2) & 1;
                }
                else if (bit < 20)
                {
                    flag = (flags >> 3) & 1;
                }
                else if (bit < 24)
                {
                    flag = (flags >> 5) & 1;
                }
                else if (bit < 28)
                {
                    flag = (flags >> 6) & 1;
                }
                else if (bit < 32)
                {
                    flag = (flags >> 7) & 1;
                }
                return flag == 0;
            }
            if (bit == 0)
            {
                return true;
            }
            // In the 10-byte layout, bits 4 to 39 select cell bit/4 (1 to 9) of the row's block,
            // whose top bit ReadCell sets when the value was nonzero. Bits 1 to 3 and from 40 up
            // are never clear. Example: bit 13 reads byte row * 10 + 3.
            int excluded = 1; // exclude
            if (bit >= 4 && bit < 40)
            {
                flags = PrimaryBuffer[(row * 10) + (bit / 4)];
                excluded = (flags >> 7) & 1;
            }
            return excluded == 0;
        }

        /// <summary>
        /// Only multiples of 4 are valid; any other bit returns 32. When Mode is 58 the result is
        /// the column's bit length and the row is ignored.
        /// </summary>
        public byte GetSample(int row, int bit)
        {
            if ((bit % 4) != 0)
            {
                return 32; // Error condition
            }
            if (Mode == WideStructSize)
            {
                return PackedRowBytes[bit / 4];
            }
            else
            {
                if (bit == 0)
                {
                    return 32;
                }
                else if (bit >= 40)
                {
                    return 12; // Exponent
                }
                // The mask drops the used flag in bit 7 and keeps the bit length that ReadCell
                // stored.
                return (byte)(PrimaryBuffer[(row * 10) + (bit / 4)] & 63); // get 6 lowest bits of that index.
            }
        }

        /// <summary>
        /// Tests the used bit that ReadSparsePlanes sets in byte 0 of the row's block, so it
        /// applies only to the 10-byte layout.
        /// </summary>
        public bool IsRowBlank(int row)
        {
            return ((PrimaryBuffer[row * 10]) & 0x01) == 0x00;
        }
    };
	internal class BlockReader
	{
        /// <summary>
        /// Each row is Mode bytes, and a short read throws EndOfStreamException. For nonzero rows
        /// it sets one flag bit per nonzero 32-bit word and tracks, per 4-byte column, the largest
        /// value seen, which becomes that column's bit length.
        /// </summary>
        public static void ReadPlanes(BlockState state, System.IO.BinaryReader reader)
        {
            int rowCount = state.RowCount;
            int rowSize = state.Mode;
            state.PrimaryBuffer = new byte[rowCount];
            state.PackedRowBytes = new byte[(rowSize / 4) + ((rowSize % 4) == 0 ? 0 : 1)];
            uint[] maxima = new uint[state.PackedRowBytes.Length];
            for (int row = 0; row < rowCount; row++)
            {
                byte[] rowData = reader.ReadBytes(rowSize);
                if (rowData.Length != rowSize)
                {
                    throw new System.IO.EndOfStreamException();
                }
                uint header = System.BitConverter.ToUInt32(rowData, 0);
                int offset = 4;
                // A zero header leaves the row's flag byte zero and keeps its values out of the
                // maxima.
                if (header == 0)
                {
                    state.PrimaryBuffer[row] = 0;
                }
                else
                {
                    // The 58-byte record has four more bytes before the words. Words follow for
                    // planes 1, 2, 3, 5, 6 and 7, six in all; plane 4 has no word, so bit 4 is set
                    // only by the summary below.
                    offset += rowSize == BlockState.WideStructSize ? 4 : 0;
                    uint value;
                    int position;
                    for (int plane = 1; plane < 8; plane++)
                    {
                        if (plane != 4)
                        {
                            uint word = System.BitConverter.ToUInt32(rowData, offset);
                            offset += 4;
                            if (word != 0)
                            {
                                state.PrimaryBuffer[row] |= (byte)(1 << plane);
                            }
                        }
                    }
                    // Bit 0 marks any of planes 1 to 3, and bit 4 (2 << 3) marks any of planes 5
                    // to 7. Example: only plane 6 nonzero gives 0x40 | 0x10 = 0x50.
                    if ((state.PrimaryBuffer[row] & 0x0F) != 0)
                    {
                        state.PrimaryBuffer[row] |= 1;
                    }
                    if ((state.PrimaryBuffer[row] & 0xF0) != 0)
                    {
                        state.PrimaryBuffer[row] |= 2 << 3;
                    }
                    // The column scan covers the whole record, header included. A final chunk
                    // shorter than 4 bytes is read as a ushort: for 58 bytes, position 56 reads 2
                    // bytes, giving 15 columns.
                    for (position = 0; position < rowSize; position += 4)
                    {
                        if ((rowSize - position) < 4)
                        {
                            value = System.BitConverter.ToUInt16(rowData, position);
                        }
                        else value = System.BitConverter.ToUInt32(rowData, position);
                        if (value > maxima[position / 4])
                        {
                            maxima[position / 4] = value;
                        }
                    }
                }
            }
            for (int index = 0; index < state.PackedRowBytes.Length; index++)
            {
                state.PackedRowBytes[index] = BitLength(maxima[index]);
            }

        }

        /// <summary>
        /// Each row gets a 10-byte block, with byte 0 holding flags and bytes 1 to 9 one bit-length
        /// cell per value. A nonzero row consumes 4 + 9 * 4 + 2 = 42 bytes. A zero row reads the
        /// rest of its Mode bytes into a scratch array and leaves its block zero.
        /// </summary>
        public static void ReadSparsePlanes(BlockState state, System.IO.BinaryReader reader)
        {
            int rowCount = state.RowCount;
            int rowSize = state.Mode;
            state.PrimaryBuffer = new byte[rowCount * 10];
            state.PackedRowBytes = new byte[((rowSize / 4) + ((rowSize % 4) == 0 ? 0 : 1)) - 1];
            int offset = 0;
            int row = 0;
            while (row < rowCount)
            {
                if (reader.ReadUInt32() == 0)
                {
                    byte[] skipped = new byte[rowSize];
                    reader.Read(skipped, 4, rowSize - 4);
                }
                else
                {
                    state.PrimaryBuffer[offset] |= 1;
                    // Bit 0 marks a non-blank row, and bit 1 + channel marks a channel with any
                    // nonzero value among its three cells at offset + 1 + channel * 3.
                    for (int channel = 0; channel < 3; channel++)
                    {
                        if (ReadTriple(state, offset + 1 + (channel * 3), reader))
                        {
                            state.PrimaryBuffer[offset] |= (byte)(1 << (1 + channel));
                        }
                    }
                    // The two trailing bytes of the record are read and dropped.
                    reader.ReadInt16();
                }
                row++;
                offset += 10;
            }
        }

        public static bool ReadTriple(BlockState state, int index, System.IO.BinaryReader reader)
        {
            bool any = false;
            for (int i = 0; i < 3; i++)
            {
                any |= ReadCell(state, index++, reader);
            }
            return any;
        }

        /// <summary>
        /// Stores the value's bit length with bit 7 set when the value is nonzero. A length is at
        /// most 32, so it stays within the low 6 bits that GetSample keeps.
        /// </summary>
        public static bool ReadCell(BlockState state, int index, System.IO.BinaryReader reader)
        {
            bool used = false;
            byte length = BitLength(reader.ReadUInt32());
            if (length > 0)
            {
                length |= 1 << 7;
                used = true;
            }
            state.PrimaryBuffer[index] = length;
            return used;
        }

        /// <summary>
        /// Counts shifts until the value reaches zero. Example: 0 gives 0, 1 gives 1, 5 gives 3 and
        /// 0xFFFFFFFF gives 32.
        /// </summary>
        public static byte BitLength(uint value)
        {
            byte bits = 0;
            for (; bits < 32; bits++)
            {
                if (value == 0)
                {
                    break;
                }
                value >>= 1;
            }
            return bits;
        }
	}
}
