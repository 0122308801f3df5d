/*
 * Rebuilds rows from length-prefixed segments. Each segment gives the leading bytes of a row, and
 * the rest of the row is copied from the same positions of the row before.
 */
using System;

namespace Codec
{
	internal class DeltaTransform : TransformBase //BytePlane
	{
        public override void Process()
        {
            // Copy the first column as is into the transpose data.
            int outputCursor = 0;
            int bufferCursor = 0;

            // Copy first segment directly.
            int segmentLength = this.InputBuffer[bufferCursor];
            bufferCursor++;
            CheckSegment(bufferCursor, segmentLength);
            Buffer.BlockCopy(this.InputBuffer, bufferCursor, this.WorkBuffer, outputCursor, segmentLength);
            bufferCursor += segmentLength;
            outputCursor += this.RowBytes;

            // Code the remaining segments.
            for (int row = 1; row < this.RowCount; row++)
            {
                segmentLength = this.InputBuffer[bufferCursor];
                bufferCursor++;
                CheckSegment(bufferCursor, segmentLength);

                Buffer.BlockCopy(this.InputBuffer, bufferCursor, this.WorkBuffer, outputCursor, segmentLength);
                bufferCursor += segmentLength;

                // Example: RowBytes 4, previous row [a,b,c,d] and a one-byte segment [x] give
                // [x,b,c,d].
                Buffer.BlockCopy(this.WorkBuffer, ((row - 1) * this.RowBytes) + segmentLength, this.WorkBuffer, outputCursor + segmentLength,
                    this.RowBytes - segmentLength);
                outputCursor += this.RowBytes;
            }
        }

        /// <summary>
        /// Throws before any copy when a segment would overrun its row or the input.
        /// </summary>
        private void CheckSegment(int cursor, int length)
        {
            if (length > this.RowBytes || cursor + length > this.InputBuffer.Length)
            {
                throw new System.IO.InvalidDataException("Segment length exceeds row or input size.");
            }
        }
	}
}
