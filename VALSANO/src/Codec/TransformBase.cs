/*
 * Rebuilds rows from length-prefixed delta segments, then scatters their bits back to the
 * positions named by an index list. Setup binds the input and allocates a zeroed WorkBuffer and
 * ResultBuffer, and Process fills WorkBuffer one row at a time. The jobs from CreateJobs then run
 * ScatterBits per row into ResultBuffer, counting set bits when EnableCounters ran first.
 * Subclasses replace Process but keep the scatter step.
 */
using System.Collections.Generic;

namespace Codec
{
	internal class TransformBase //ByteRLE
	{
        protected byte[] ResultBuffer;
        protected byte[] WorkBuffer;
        protected byte[] InputBuffer;
        protected List<uint> IndexList;
        protected int RowBytes;
        protected int RowCount;
        protected uint[] Counters;

        public void Setup(byte[] input, List<uint> indexList, int rowBytes, int rowCount, out byte[] result)
        {
            this.InputBuffer = input;
            this.WorkBuffer = new byte[rowBytes * rowCount];
            this.ResultBuffer = new byte[rowBytes * rowCount];
            // The caller keeps this array and sees ScatterBits' results in it without another
            // call.
            result = this.ResultBuffer;
            this.IndexList = indexList;
            this.RowCount = rowCount;
            this.RowBytes = rowBytes;
        }

        public virtual void Process()
        {
            // Code the first row as is, as other coders need it for better compression.

            int previousOffset = 0;
            int targetOffset = 1;
            int inputOffset = 0;

            // Copy first segment directly
            byte[] segment = new byte[RowBytes];
            // The first row is the segment itself, zero-padded to RowBytes.
            inputOffset += ReadSegment(inputOffset, segment);
            for (int i = 0; i < RowBytes; i++)
            {
                WorkBuffer[i] = segment[i];
            }
            targetOffset = RowBytes;

            // Code the remaining segments, using the transposed copy as the 'previous' row
            for (int row = 1; row < RowCount; row++)
            {
                inputOffset += ReadSegment(inputOffset, segment);
                AddRow(previousOffset, targetOffset, segment);
                previousOffset += RowBytes;
                targetOffset += RowBytes;
            }
        }

        /// <summary>
        /// Adds the segment to the previous row as one multi-byte number, byte 0 lowest, carrying
        /// upward; a carry out of the last byte is dropped. Example: previous [0xFF, 0x01] plus
        /// [0x01, 0x00] gives [0x00, 0x02].
        /// </summary>
        private void AddRow(int previousOffset, int targetOffset, byte[] segment)
        {
            uint previous;
            uint delta;
            uint sum = 0;
            for (int i = 0; i < RowBytes; i++)
            {
                previous = WorkBuffer[previousOffset + i];
                delta = segment[i];
                sum += previous + delta;
                WorkBuffer[targetOffset + i] = (byte)(sum & 255);
                sum >>= 8;
            }
        }

        /// <summary>
        /// A segment is a length byte followed by that many bytes. This returns length + 1 so the
        /// caller can step past it, and throws before reading when the length overruns the row or
        /// the input.
        /// </summary>
        private int ReadSegment(int offset, byte[] segment)
        {
            int length = InputBuffer[offset];
            if (length > RowBytes || offset + 1 + length > InputBuffer.Length)
            {
                throw new System.IO.InvalidDataException("Segment length exceeds row or input size.");
            }
            System.Array.Clear(segment, 0, RowBytes);
            for (int i = 0; i < length; i++)
            {
                segment[i] = InputBuffer[offset + i + 1];
            }
            return length + 1;
        }

        /// <summary>
        /// Undoes the bit order that RowSorter.MapRow applies with the same list: bit i of the work
        /// row sets bit IndexList[i] of the result row. Only set bits are written, so ResultBuffer
        /// must start zeroed, as Setup leaves it.
        /// </summary>
        public void ScatterBits(int rowOffset)
        {
            int count = IndexList.Count;
            for (int i = 0; i < count; i++)
            {
                int sourceByte = i / 8;
                int sourceBit = i % 8;
                int targetByte = (int)IndexList[i] / 8;
                int targetBit = (int)IndexList[i] % 8;
                if ((WorkBuffer[rowOffset + sourceByte] & (byte)(1 << sourceBit)) > 0)
                {
                    ResultBuffer[rowOffset + targetByte] |= (byte)(1 << targetBit);
                    if (Counters != null)
                    {
                        // The counters are shared by concurrent jobs, so increments are locked.
                        lock (Counters)
                        {
                            Counters[(int)IndexList[i]]++;
                        }
                    }
                }
            }
        }

        public delegate void RowJob();
        /// <summary>
        /// Gives each job ceil(RowCount / threadCount) rows, with zero threads meaning one. Jobs
        /// write disjoint rows of ResultBuffer, and ranges past the end are empty.
        /// </summary>
        public RowJob[] CreateJobs(int threadCount)
        {
            if (threadCount == 0) threadCount = 1;

            int rowsPerJob = RowCount / threadCount + (RowCount % threadCount > 0 ? 1 : 0);
            RowJob[] jobs = new RowJob[threadCount];
            for (int i = 0; i < threadCount; i++)
            {
                RangeWorker worker = new RangeWorker();
                worker.Owner = this;
                worker.StartIndex = i * rowsPerJob;
                worker.EndIndex = worker.StartIndex + rowsPerJob;
                if (worker.EndIndex >= RowCount)
                {
                    worker.EndIndex = RowCount;
                }
                jobs[i] = new RowJob(worker.RunRange);
            }
            return jobs;
        }

        private sealed class RangeWorker
        {
            public int StartIndex;
            public int EndIndex;
            public TransformBase Owner;

            internal void RunRange()
            {
                for (int row = StartIndex; row < EndIndex; row++)
                {
                    Owner.ScatterBits(row * Owner.RowBytes);
                }
            }
        }

        /// <summary>
        /// Call after Setup, since the size depends on RowBytes, and before the jobs run. It makes
        /// one counter per bit position of a row.
        /// </summary>
        public void EnableCounters()
        {
            Counters = new uint[RowBytes * 8];
        }

        public uint[] GetCounters()
        {
            return Counters;
        }

    }
}
