/*
 * Rebuilds RowCount rows of RowBytes bytes into WorkBuffer from a bit-packed input that is read
 * backward from its end. A length table at the front gives, for each row after the first, how many
 * low-order bits of that row are new; the rest of each row is carried over from the row before it.
 */
using System;
using System.Collections.Generic;

namespace Codec
{
	internal class PlaneUnpacker : TransformBase //BitShuffle
	{
        public override void Process()
        {
            List<uint> lengths = new List<uint>(this.RowCount - 1);
            //Convert the array list of unsigned shorts or bytes, to unsigned integers.
            int inputLength, inputCursor;
            byte[] row;
            int bitCursor;
            // InputBuffer[0] selects the table format. A value of 1 means one byte per length at
            // indices 1 to RowCount-1; anything else means 2-byte lengths at offsets 1, 3, 5 and
            // so on.
            if (this.InputBuffer[0] == 1)
            {
                for (int i = 1; i < this.RowCount; i++)
                {
                    lengths.Add(this.InputBuffer[i]);
                }
            }
            else
            {
                for (int i = 1; i < this.RowCount; i++)
                {
                    lengths.Add(BitConverter.ToUInt16(this.InputBuffer, (i * 2) - 1));
                }
            }

            inputLength = this.InputBuffer.Length;
            inputCursor = inputLength - 1;
            row = new byte[this.RowBytes];
            // The last RowBytes bytes of the input are the first row, kept in the same byte order;
            // bitCursor then counts the bits consumed from the end.
            for (int i = this.RowBytes - 1; i >= 0; i--)
            {
                row[i] = this.InputBuffer[inputCursor];
                inputCursor--;
            }
            for (int i = 0; i < this.RowBytes; i++)
            {
                this.WorkBuffer[i] = row[i];
            }
            bitCursor = this.RowBytes * 8;
            for (int rowIndex = 1; rowIndex < this.RowCount; rowIndex++)
            {
                uint length = lengths[rowIndex - 1];
                if (length > (uint)this.RowBytes * 8)
                {
                    throw new System.IO.InvalidDataException("Row bit length exceeds row size.");
                }
                int byteCount = (int)length / 8;
                int bitCount = (int)length % 8;
                int bitOffset = bitCursor % 8;
                inputCursor = inputLength - 1 - (bitCursor / 8);
                // A partial byte comes first: the low bitCount bits of row[byteCount] are cleared
                // and refilled from the input, taking a second input byte when those bits straddle
                // a byte boundary. Example: RowBytes 2 and length 12 replace the low 4 bits of
                // row[1] and all of row[0], leaving the top 4 bits of row[1] from the previous
                // row.
                if (bitCount != 0)
                {
                    row[byteCount] >>= bitCount;
                    row[byteCount] <<= bitCount;
                    byte partial = this.InputBuffer[inputCursor];
                    partial <<= bitOffset;
                    partial >>= 8 - bitCount;
                    row[byteCount] |= partial;
                    if (bitOffset + bitCount == 8)
                    {
                        inputCursor--;
                    }

                    if (bitOffset + bitCount > 8)
                    {
                        inputCursor--;
                        row[byteCount] |= (byte)(this.InputBuffer[inputCursor] >> 16 - bitOffset - bitCount);
                    }

                    bitCursor += bitCount;
                    bitOffset = bitCursor % 8;
                }

                byteCount--;

                // Whole bytes are copied directly when the cursor is byte aligned; otherwise each
                // byte is joined from two neighbouring input bytes shifted by bitOffset. A length
                // of 0 leaves the row unchanged.
                if (byteCount >= 0)
                {
                    if (bitOffset == 0)
                    {
                        Buffer.BlockCopy(this.InputBuffer, inputCursor - byteCount, row, 0, byteCount + 1);
                    }
                    else
                    {
                        for (int i = byteCount; i >= 0; i--)
                        {
                            row[i] = (byte)((this.InputBuffer[inputCursor] << bitOffset) |
                                (this.InputBuffer[inputCursor - 1] >> 8 - bitOffset));
                            inputCursor--;
                        }
                    }
                    bitCursor += (byteCount + 1) * 8;
                }
                for (int i = 0; i < this.RowBytes; i++)
                {
                    this.WorkBuffer[(rowIndex * this.RowBytes) + i] = row[i];
                }
            }
        }
	}
}
