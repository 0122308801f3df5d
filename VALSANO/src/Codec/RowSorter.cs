/*
 * Permutes the bits of each row by an index list, sorts the rows by their trailing bytes and
 * writes them as one full row followed by length-prefixed leading parts. Initialize binds the data
 * and the index list, the jobs from CreateJobs fill the mapped rows, SortRows orders them and
 * BuildEncoding fills Encoded. The calls must come in that order.
 */
using System.Collections.Generic;

namespace Codec
{
	internal class RowSorter
	{
        private List<byte> encoded = new List<byte>();
        public List<byte> Encoded
        {
            get { return encoded; }
        }

        private byte[] source;
        private byte[] mapped;
        private List<int> order;
        private List<uint> indexList;
        private int rowBytes;
        private int rowCount;

        public void Initialize(List<uint> indices, int width, int rows, byte[] data)
        {
            source = data;
            indexList = indices;
            rowCount = rows;
            rowBytes = width;
            mapped = new byte[rowBytes * rowCount];
            System.Array.Clear(mapped, 0, rowBytes * rowCount);
            // order holds row numbers, and sorting moves these rather than the row bytes.
            order = new List<int>();
            for (int row = 0; row < rowCount; row++)
            {
                order.Add(row);
            }
        }

        /// <summary>
        /// Bit i of the mapped row takes bit indexList[i] of the source row. Example: indexList [9,
        /// 0] copies bit 1 of byte 1 into bit 0, and bit 0 of byte 0 into bit 1. Only set bits are
        /// OR'd in, which works because mapped starts zeroed.
        /// </summary>
        public void MapRow(int row)
        {
            int rowOffset = row * rowBytes;
            int count = indexList.Count;
            for (int i = 0; i < count; i++)
            {
                // Index and mask used to extract our bits.
                int sourceByte = (int)indexList[i] / 8;
                int sourceBit = (int)indexList[i] % 8;
                // Index and mask used to store our bits.
                int targetByte = i / 8;
                int targetBit = i % 8;
                if ((source[rowOffset + sourceByte] & (byte)(1 << sourceBit)) > 0)
                {
                    mapped[rowOffset + targetByte] |= (byte)(1 << targetBit);
                }
            }
        }

        public delegate void EncodeJob();

        /// <summary>
        /// Gives each job ceil(rowCount / threadCount) rows, with zero threads meaning one; each
        /// job writes only its own rows of mapped, and ranges past the end are empty.
        /// </summary>
        public EncodeJob[] CreateJobs(int threadCount)
        {
            if (threadCount == 0) threadCount = 1;
            int rowsPerJob = rowCount / threadCount + (rowCount % threadCount > 0 ? 1 : 0);
            EncodeJob[] jobs = new EncodeJob[threadCount];
            for (int i = 0; i < threadCount; i++)
            {
                RowWorker worker = new RowWorker();
                worker.Owner = this;
                worker.StartIndex = i * rowsPerJob;
                worker.EndIndex = worker.StartIndex + rowsPerJob;
                if (worker.EndIndex >= rowCount)
                {
                    worker.EndIndex = rowCount;
                }
                jobs[i] = new EncodeJob(worker.RunRange);
            }
            return jobs;
        }

        public void SortRows()
        {
            order.Sort(CompareRows);
        }

        /// <summary>
        /// Needs at least two rows, because order[1] is read first. Each later row is written as
        /// one length byte and that many of its leading bytes; its remaining bytes equal the
        /// previous row in sorted order.
        /// </summary>
        public void BuildEncoding()
        {
            int previousRow = order[0];
            int currentRow = order[1];
            encoded.Clear();
            // Copy initial row as-is.
            byte length;
            for (int i = 0; i < rowBytes; i++)
            {
                encoded.Add(mapped[(previousRow * rowBytes) + i]);
            }
            // Use RLE across each row.
            for (int i = 1; i < rowCount; i++)
            {
                previousRow = order[i - 1];
                currentRow = order[i];
                // Search for ending where the two block rows are identical.
                length = (byte)(rowBytes - 1);
                while (mapped[(previousRow * rowBytes) + length] == mapped[(currentRow * rowBytes) + length] && length > 0)
                {
                    length--;
                }
                length++;
                encoded.Add(length);
                if (length > 0)
                {
                    for (int j = 0; j < length; j++)
                    {
                        encoded.Add(mapped[(currentRow * rowBytes) + j]);
                    }
                }
            }
        }

        /// <summary>
        /// Compares from the last byte backward, so rows sharing trailing bytes end up next to each
        /// other and BuildEncoding can leave those bytes out.
        /// </summary>
        private int CompareRows(int left, int right)
        {
            int remaining = rowBytes;
            int leftIndex = left * rowBytes + remaining - 1;
            int rightIndex = right * rowBytes + remaining - 1;
            while (remaining > 0)
            {
                if (mapped[leftIndex] == mapped[rightIndex])
                {
                    leftIndex--;
                    rightIndex--;
                    remaining--;
                }
                else
                {
                    if (mapped[leftIndex] < mapped[rightIndex])
                    {
                        return -1;
                    }
                    return 1;
                }
            }
            return 0;
        }

        private sealed class RowWorker
        {
            public int StartIndex;
            public int EndIndex;
            public RowSorter Owner;

            internal void RunRange()
            {
                for (int row = StartIndex; row < EndIndex; row++)
                {
                    Owner.MapRow(row);
                }
            }
        }
    }
}
