/*
 * Counts, for each bit position of a fixed-width row, how many rows have that bit set, orders the
 * positions by those counts and serializes the order as a small table. Begin binds the row data
 * and resets a table of width * 8 counters. The jobs from CreateJobs fill the table column by
 * column, BuildSymbols turns nonzero counts into an ordered list of bit positions, and Encode
 * writes that list to EncodedBytes. ReadHeader reads the same layout back into the symbol list.
 * The list must exist before BuildSymbols, either copied from DefaultSymbols at construction or
 * given through SetSymbols.
 */
using System;
using System.Collections.Generic;

namespace Codec
{
	internal class HuffmanEncoder //Huffman
	{
		/// <summary>
		/// When set before construction, each new instance starts with its own copy of this list.
		/// </summary>
		public static List<uint> DefaultSymbols;
        private byte[] encodedBytes;
        private int rowBytes;
        private int rowCount;
        private byte[] input;
        /// <summary>
        /// Index column * 8 + b counts the rows whose byte at that column has bit b set.
        /// </summary>
        private uint[] frequencies;
        private List<uint> symbols;
        private List<FrequencyEntry> entries = new List<FrequencyEntry>();

        public byte[] EncodedBytes
        {
            get { return encodedBytes; }
            set { encodedBytes = value; }
        }

        public HuffmanEncoder()
        {
            if (DefaultSymbols != null)
            {
                symbols = new List<uint>(DefaultSymbols);
            }
        }
        /// <summary>
        /// Keeps the caller's list itself, so BuildSymbols and PrependSymbols later change that
        /// list; null is ignored and the previous list stays.
        /// </summary>
        internal void SetSymbols(List<uint> list)
        {
            if (list != null)
            {
                symbols = list;
            }
        }

        public void Begin(byte[] data, int width, int rows)
        {
            // The table holds width * 8 entries, so it is reused only when that length matches.
            if (frequencies == null || width * 8 != frequencies.Length)
            {
                frequencies = new uint[width * 8];
            }
            else
            {
                // When the length matches, the existing array is zeroed in place, including one
                // handed in through SetFrequencies.
                Array.Clear(frequencies, 0, width * 8);
            }
            input = data;
            rowBytes = width;
            rowCount = rows;
            // Entries are cleared so that a later BuildSymbols on new data does not mix in earlier
            // counts.
            entries.Clear();
        }

        public delegate void NibbleJob();

        /// <summary>
        /// Splits the columns into ceil(rowBytes / threadCount) per job, with zero threads meaning
        /// one. Each column touches only its own eight counters, so jobs never write the same
        /// entry. Example: 10 columns and 4 jobs give ranges [0,3), [3,6), [6,9) and [9,10); with 2
        /// columns and 4 jobs the last two ranges are empty.
        /// </summary>
        public NibbleJob[] CreateJobs(int threadCount)
        {
            if (threadCount == 0) threadCount = 1;
            int columnsPerJob = rowBytes / threadCount + (rowBytes % threadCount > 0 ? 1 : 0);
            NibbleJob[] jobs = new NibbleJob[threadCount];
            for (int i = 0; i < threadCount; i++)
            {
                NibbleWorker worker = new NibbleWorker();
                worker.Owner = this;
                worker.StartIndex = i * columnsPerJob;
                worker.EndIndex = worker.StartIndex + columnsPerJob;
                if (worker.EndIndex >= rowBytes)
                {
                    worker.EndIndex = rowBytes;
                }
                jobs[i] = new NibbleJob(worker.RunRange);
            }
            return jobs;
        }

        public void CountRow(int column)
        {
            // Low-nibble bits 0 to 3 go to counters column*8 to column*8+3, and high-nibble bits 4
            // to 7 go to column*8+4 to column*8+7.
            int lowBase = column * 8;
            int highBase = lowBase + 4;
            byte low = 0;
            byte high = 0;
            for (int row = 0; row < rowCount; row++)
            {
                // Rows are rowBytes apart, so this walks one column down every row.
                low = (byte)(input[column + (row * rowBytes)] & 15);
                high = (byte)(input[column + (row * rowBytes)] >> 4);
                CountNibble(low, lowBase);
                CountNibble(high, highBase);
            }
        }

        /// <summary>
        /// Adds one to the counter of each set bit of the nibble, bit k to index + k. Example:
        /// nibble 5 (binary 0101) adds to index and index + 2. Values above 15 throw.
        /// </summary>
        public void CountNibble(byte nibble, int index)
        {
            switch (nibble)
            {
                case 0:
                    return;
                case 1:
                    frequencies[index]++;
                    return;
                case 2:
                    frequencies[index + 1] += 1;
                    return;
                case 3:
                    frequencies[index]++;
                    frequencies[index + 1] += 1;
                    return;
                case 4:
                    frequencies[index + 2] += 1;
                    return;
                case 5:
                    frequencies[index]++;
                    frequencies[index + 2] += 1;
                    return;
                case 6:
                    frequencies[index + 1] += 1;
                    frequencies[index + 2] += 1;
                    return;
                case 7:
                    frequencies[index]++;
                    frequencies[index + 1] += 1;
                    frequencies[index + 2] += 1;
                    return;
                case 8:
                    frequencies[index + 3] += 1;
                    return;
                case 9:
                    frequencies[index]++;
                    frequencies[index + 3] += 1;
                    return;
                case 10:
                    frequencies[index + 1] += 1;
                    frequencies[index + 3] += 1;
                    return;
                case 11:
                    frequencies[index]++;
                    frequencies[index + 1] += 1;
                    frequencies[index + 3] += 1;
                    return;
                case 12:
                    frequencies[index + 2] += 1;
                    frequencies[index + 3] += 1;
                    return;
                case 13:
                    frequencies[index]++;
                    frequencies[index + 2] += 1;
                    frequencies[index + 3] += 1;
                    return;
                case 14:
                    frequencies[index + 1] += 1;
                    frequencies[index + 2] += 1;
                    frequencies[index + 3] += 1;
                    return;
                case 15:
                    frequencies[index]++;
                    frequencies[index + 1] += 1;
                    frequencies[index + 2] += 1;
                    frequencies[index + 3] += 1;
                    return;
                default:
                    throw new Exception("Nibble value too high: " + nibble);
            }
        }

        public void BuildSymbols()
        {
            uint symbol = 0;
            // The symbol is the counter index, that is column * 8 + bit; positions that are never
            // set get no entry.
            foreach (uint count in frequencies)
            {
                if (count > 0)
                {
                    FrequencyEntry entry;
                    entry.Symbol = symbol;
                    entry.Count = count;
                    // Cost peaks when a bit is set in half the rows. Example with rowCount 10:
                    // count 5 costs 25, count 9 costs 9 and count 10 costs 0.
                    entry.Cost = (uint)(count * (rowCount - count));
                    entries.Add(entry);
                }
                symbol++;
            }
            // Orders by cost descending, then by count descending, then by symbol ascending.
            entries.Sort(
                delegate (FrequencyEntry left, FrequencyEntry right)
                {
                    if (left.Cost == right.Cost)
                    {
                        if (left.Count == right.Count)
                        {
                            if (left.Symbol < right.Symbol)
                            {
                                return -1;
                            }
                            return 1;
                        }
                        if (left.Count > right.Count)
                        {
                            return -1;
                        }
                        return 1;
                    }
                    if (left.Cost > right.Cost)
                    {
                        return -1;
                    }
                    return 1;
                }
            );
            // Throws NullReferenceException if no list was supplied; otherwise the list is
            // refilled in sorted order.
            symbols.Clear();
            foreach (FrequencyEntry sorted in entries)
            {
                symbols.Add(sorted.Symbol);
            }
        }

        public List<uint> GetSymbols()
        {
            return symbols;
        }

        /// <summary>
        /// Writes the count in 2 bytes and the width in 1 byte, then each symbol in width bytes.
        /// The width is the smallest of 1, 2 or 4 bytes that can hold any bit index of the row.
        /// </summary>
        public void Encode()
        {
            uint width = 0;
            uint count = (uint)symbols.Count;
            uint bitCount = (uint)(rowBytes * 8);
            // Example: rowBytes 40 gives 320 bits and 2 bytes per symbol, rowBytes 20 gives 160
            // bits and 1 byte, and rowBytes 0 throws.
            if (bitCount > 65535 && bitCount <= uint.MaxValue)
            {
                width = 4;
            }
            else if (bitCount > 255 && bitCount <= 65535)
            {
                width = 2;
            }
            else if (bitCount > 0 && bitCount <= 255)
            {
                width = 1;
            }
            else throw new Exception(
                "The number of bits in the object is wrong: " + bitCount);
            // The count is written in two bytes, so a longer table can't be told to a reader.
            if (count > 65535)
                throw new Exception("Too many symbols for the table: " + count);
            // The header is a two-byte count, a one-byte width and count * width bytes; an empty
            // table still takes 3 bytes.
            encodedBytes = new byte[3 + (int)count * (int)width];
            int offset = 0;
            WriteValue(encodedBytes, count, 2, ref offset);
            encodedBytes[offset] = (byte)width;
            offset++;
            for (int i = 0; i < count; i++)
            {
                WriteValue(encodedBytes, symbols[i], width, ref offset);
            }
        }

        /// <summary>
        /// Reads the same layout as ReadHeader from EncodedBytes at offset 0 and replaces the
        /// symbol list.
        /// </summary>
        [Obsolete("Deprecated 2018-01-31")]
        public void ReadLegacyHeader(bool legacy)
        {
            int offset = 0;
            int count = 0;
            count = (int)ReadValue(encodedBytes, ref offset, 2);
            symbols = new List<uint>(count);
            uint width = 0;
            width = ReadValue(encodedBytes, ref offset, 1);
            for (int i = 0; i < count; i++)
            {
                symbols.Add(ReadValue(encodedBytes, ref offset, width));
            }
        }



        /// <summary>
        /// Replaces the symbol list with the table at offset and leaves offset just past it, so a
        /// caller can go on reading the rest of data. Example: 3 symbols of width 2 advance offset
        /// by 9.
        /// </summary>
        public void ReadHeader(byte[] data, ref int offset)
        {
            int count = 0;
            count = (int)ReadValue(data, ref offset, 2);
            symbols = new List<uint>(count);
            uint width = 0;
            width = ReadValue(data, ref offset, 1);
            for (int i = 0; i < count; i++)
            {
                symbols.Add(ReadValue(data, ref offset, width));
            }
        }

        /// <summary>
        /// Reads consecutive 4-byte values. Returns null when the length is not a multiple of 4,
        /// and an empty list for an empty array.
        /// </summary>
        public static List<uint> BytesToSymbols(byte[] data)
        {
            if (data.Length % 4 != 0)
            {
                return null;
            }
            int offset = 0;
            List<uint> result = new List<uint>();
            while (offset < data.Length)
            {
                result.Add(BitConverter.ToUInt32(data, offset));
                offset += 4;
            }
            return result;
        }

        public void PrependSymbols(List<uint> list)
        {
            // The given symbols come first, in their own order, ahead of the current list.
            symbols.InsertRange(0, list);
        }

        public void SetFrequencies(uint[] counts)
        {
            frequencies = counts;
        }

        /// <summary>
        /// Sizes 1, 2 and 4 read a byte, a ushort or a uint in the machine's byte order and advance
        /// offset. Any other size throws, which rejects a bad width byte in a header.
        /// </summary>
        private uint ReadValue(byte[] data, ref int offset, uint size)
        {
            switch (size)
            {
                case 1:
                    byte byteValue = data[offset];
                    offset += (int)size;
                    return byteValue;
                case 2:
                    ushort shortValue = BitConverter.ToUInt16(data, offset);
                    offset += (int)size;
                    return shortValue;
                case 4:
                    uint intValue = BitConverter.ToUInt32(data, offset);
                    offset += (int)size;
                    return intValue;
                default:
                    throw new Exception(
                        "Trying to read bytes with a wrong length: " + size);
            }
        }

        /// <summary>
        /// Writes the first size bytes of the machine-order form of value. On a little-endian
        /// machine these are the low-order bytes, so a value wider than size loses its high bytes.
        /// </summary>
        private void WriteValue(byte[] data, uint value, uint size, ref int offset)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            for (int i = 0; i < size; i++)
            {
                data[offset + i] = bytes[i];
            }
            offset += (int)size;
        }

        private struct FrequencyEntry
        {
            public uint Symbol;
            public uint Cost;
            public uint Count;
        }

        /// <summary>
        /// Runs CountRow over its column range [StartIndex, EndIndex) as one job.
        /// </summary>
        private sealed class NibbleWorker
        {
            public int StartIndex;
            public int EndIndex;
            public HuffmanEncoder Owner;

            internal void RunRange()
            {
                for (int column = StartIndex; column < EndIndex; column++)
                {
                    Owner.CountRow(column);
                }
            }
        }
    }
}
