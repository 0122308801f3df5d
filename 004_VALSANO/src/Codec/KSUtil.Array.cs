using System;
using System.IO;
using VALSANO.Reactor;

namespace Codec
{
    class PlaneCoder
    {
        private RangeEncoder encoder = new RangeEncoder();
        private byte[] xorBuffer;
        private MemoryStream xorStream;
        private uint[] probabilities;
        private int[] mismatchCounts;
        private int columnCount = 1;
        public delegate void PlaneCombiner(BinaryReader p, BinaryReader t, BinaryWriter ah, int ad);    // >> orig, prev, res, bsize
        public delegate void ModelUpdater(RangeEncoder r, uint[] p, int[] ac,    // >> rc, probs, counts
                                BinaryReader bp, BinaryReader t, int ad); // >> xor, prev xor

        public class CodingParams
        {
            public byte[] Bits;         // Original data
            public int Planes;          // Row count
            public int Rows;            // Col count
            public int Width;           // Bytes per cell
            public int ByteWidth;       // Bytes per xor
            public int ModelCount;      // Bits per cell
            public PlaneCombiner Combiner;
            public ModelUpdater Updater;

            public CodingParams(byte[] data, int rowCount, int colCount, int bytesPerCell)
            {
                Bits = data;
                Planes = rowCount;
                Rows = colCount;
                Width = bytesPerCell;
                ByteWidth = bytesPerCell;
                ModelCount = bytesPerCell * 8;
                Combiner = PlaneCombiners.CombineXor;
                Updater = ModelUpdaters.UpdateModelBits;
            }

            public CodingParams(byte[] data, int rowCount, int colCount, int bytesPerCell, int bytesPerXor, int bitsPerCell, PlaneCombiner cmpxor, ModelUpdater cmprc)
            {
                Bits = data;
                Planes = rowCount;
                Rows = colCount;
                Width = bytesPerCell;
                ByteWidth = bytesPerXor;
                ModelCount = bitsPerCell;
                Combiner = cmpxor;
                Updater = cmprc;
            }
        }

        /*
         * Compress the given array by xoring each cell against the cell
         * before it.
         */
        public byte[] Encode(CodingParams a)
        {
            // Rejects null or mis-sized input by returning null, e.g. 4 planes of 10 rows of 6
            // bytes must be exactly 240 bytes.
            int expectedLength = a.Planes * a.Rows * a.Width;
            if (a.Bits == null || a.Bits.Length != expectedLength)
                return null;

            // The probability tables are reused across calls while ModelCount is unchanged, so
            // every entry is reset to its starting value of 1073741824 and every count to zero
            // before encoding starts.
            if (probabilities == null || probabilities.Length != a.ModelCount)
            {
                probabilities = new uint[a.ModelCount];
                for (int i = 0; i < probabilities.Length; ++i)
                    probabilities[i] = 1073741824u;
                mismatchCounts = new int[a.ModelCount];
            }
            else
            {
                for (int i = 0; i < probabilities.Length; ++i)
                {
                    probabilities[i] = 1073741824u;
                    mismatchCounts[i] = 0;
                }
            }
            // Kept for the adapt step, which divides by this value, so Rows must not be zero.
            columnCount = a.Rows;
            MemoryStream output = new MemoryStream();
            BinaryWriter outputWriter = new BinaryWriter(output);

            encoder.Begin(outputWriter);
            // Sized by ByteWidth rather than Width, because a combiner may write a different
            // number of bytes than it reads, e.g. CombineSplitDeltas writes 7 bytes per 4 it
            // reads.
            xorBuffer = new byte[a.ByteWidth * a.Planes * a.Rows];
            xorStream = new MemoryStream(xorBuffer);

            ComputeXor(a);

            BinaryReader xor = new BinaryReader(xorStream);
            // A second stream over the same xor buffer, so the current cell and the cell before it
            // can be read from separate positions.
            MemoryStream previousStream = new MemoryStream(xorBuffer);
            BinaryReader previous = new BinaryReader(previousStream);

            // Write the data.
            for (int i = 0; i < a.Planes; ++i)
            {
                // The first cell of plane 0 has no earlier cell, so it is written as raw bits with
                // a fixed probability.
                if (i == 0)
                {
                    // No reference point for the first line. Store in
                    // binary.
                    for (int j = 0; j < a.Width; j++)
                    {
                        byte b = a.Bits[j];
                        for (int k = 0; k < 8; k++)
                            encoder.EncodeBit((b >> k) & 1, 1073741824u);
                    }
                }
                else
                {
                    // The first cell of a later plane is compared with the first cell of the plane
                    // before it.
                    xorStream.Position = i * a.Rows * a.ByteWidth;
                    previousStream.Position = (i - 1) * a.Rows * a.ByteWidth;
                    a.Updater(encoder, probabilities, mismatchCounts, xor, previous, a.ByteWidth);
                }

                for (int j = 1; j < a.Rows; ++j)
                {
                    xorStream.Position = (i * a.Rows + j) * a.ByteWidth;
                    previousStream.Position = (i * a.Rows + j - 1) * a.ByteWidth;
                    a.Updater(encoder, probabilities, mismatchCounts, xor, previous, a.ByteWidth);  // Compress.
                }

                // After each plane, each bit's probability becomes 2147483648 / Rows * mismatches,
                // clamped. For example, with 8 rows and 2 mismatches the value is 268435456 * 2 =
                // 536870912.
                for (int j = 0; j < probabilities.Length; ++j)     // Adapt!
                    probabilities[j] = RangeCoderBase.ClampProbability((uint)(2147483648L / columnCount * mismatchCounts[j]));

                // Mismatch counts are gathered per plane, so they must be cleared after each adapt
                // step.
                Array.Clear(mismatchCounts, 0, mismatchCounts.Length);
            }

            encoder.Flush();

            byte[] outputArray = new byte[encoder.GetByteCount()];
            // GetBuffer returns the whole underlying buffer, which can be longer than the data, so
            // only the bytes the encoder reports are copied.
            Buffer.BlockCopy(output.GetBuffer(), 0, outputArray, 0, outputArray.Length);
            return outputArray;
        }

        /// <summary>
        /// Fills xorBuffer with each cell combined with the cell before it. The layout and order
        /// match the reads in Encode.
        /// </summary>
        private void ComputeXor(CodingParams a)
        {
            MemoryStream original = new MemoryStream(a.Bits);
            BinaryReader orig = new BinaryReader(original);

            MemoryStream currentOriginal = new MemoryStream(a.Bits);
            BinaryReader currentOrig = new BinaryReader(currentOriginal);

            BinaryWriter xor = new BinaryWriter(xorStream);

            for (int i = 0; i < a.Planes; ++i)
            {
                if (i == 0)
                {
                    // First line. XOR against a bunch of 0s.
                    byte g = 0;
                    // Writes zeros for plane 0, cell 0. Encode writes that cell raw from Bits and
                    // never reads these bytes.
                    for (int j = 0; j < a.ByteWidth; ++j)
                        xor.Write(g);
                }
                else
                {
                    currentOriginal.Position = i * a.Rows * a.Width;
                    original.Position = (i - 1) * a.Rows * a.Width;
                    xorStream.Position = i * a.Rows * a.ByteWidth;
                    a.Combiner(currentOrig, orig, xor, a.Width);
                }

                for (int j = 1; j < a.Rows; ++j)
                {
                    currentOriginal.Position = (i * a.Rows + j) * a.Width;
                    original.Position = (i * a.Rows + j - 1) * a.Width;
                    xorStream.Position = (i * a.Rows + j) * a.ByteWidth;
                    a.Combiner(currentOrig, orig, xor, a.Width);
                }
            }
        }
    }

    class PlaneCombiners
    {
        public static void CombineXor(BinaryReader p, BinaryReader t, BinaryWriter ah, int ad)
        {
            for (int i = 0; i < ad; ++i)
                ah.Write((byte)(p.ReadByte() ^ t.ReadByte()));
        }

        /// <summary>
        /// Reads one int per 4 bytes of ad and writes 7 bytes for it: a 4-byte mantissa difference,
        /// a 2-byte exponent difference and a 1-byte sign xor.
        /// </summary>
        public static void CombineSplitDeltas(BinaryReader p, BinaryReader t, BinaryWriter ah, int ad)
        {
            int count = ad / 4;
            for (int i = 0; i < count; ++i)
            {
                // Split into mantissa (23 bits), exponent and sign.
                int n = p.ReadInt32();
                int mantissa = n & 0x7FFFFF;                //  8 388 607
                int exponent = (n & 0x7F800000) >> 23;      //  2 139 095 040
                int sign = (n >> 31) & 1;
                int xor = t.ReadInt32();
                int mantissa_xor = xor & 0x7FFFFF;                //  8 388 607
                int exponent_xor = (xor & 0x7F800000) >> 23;      //  2 139 095 040
                int sign_xor = (xor >> 31) & 1;

                ah.Write(mantissa - mantissa_xor);
                ah.Write((short)(exponent - exponent_xor));
                ah.Write((byte)(sign ^ sign_xor));
            }
        }
    }

    class ModelUpdaters
    {
        /// <summary>
        /// Each bit goes through its own model slot, which is ad * 8 slots in all. The probability
        /// is flipped when the reference bit is 1, and every bit that differs from the reference is
        /// counted.
        /// </summary>
        public static void UpdateModelBits(RangeEncoder r, uint[] p, int[] c, BinaryReader bp, BinaryReader t, int ad)
        {
            int pos = 0;
            for (int i = 0; i < ad; ++i)
            {
                byte bo = bp.ReadByte();
                byte x = t.ReadByte();
                int b = 0;
                int xb = 0;

                for (int j = 0; j < 8; ++j)
                {
                    b = (bo >> j) & 1;
                    xb = (x >> j) & 1;
                    if (b != xb)
                        ++c[pos];
                    r.EncodeBit(b, xb == 0 ? p[pos] : 2147483648u - p[pos]);
                    ++pos;
                }
            }
        }

        /// <summary>
        /// Reads the 7-byte groups written by CombineSplitDeltas and uses 36 model slots per group:
        /// 1 + 24 + 1 + 9 + 1.
        /// </summary>
        public static void UpdateModelInts(RangeEncoder r, uint[] p, int[] c, BinaryReader bp, BinaryReader t, int ad)
        {
            int pos = 0;
            int i = 0;
            while (i < ad)
            {
                int xa = 0, xb = 0;
                int fa = bp.ReadInt32();
                int fb = t.ReadInt32();
                i += 4;
                if (fa < 0) { xa = 1; fa = -fa; }
                if (fb < 0) { xb = 1; fb = -fb; }

                c[pos] += xa ^ xb;
                r.EncodeBitWith(xa, xb, p[pos++]);            // sign

                for (int j = 0; j < 24; ++j)     // significand
                {
                    xa = (fa >> j) & 1;
                    xb = (fb >> j) & 1;
                    c[pos] += xa ^ xb;
                    r.EncodeBitWith(xa, xb, p[pos++]);
                }

                int sa = bp.ReadInt16();
                int sb = t.ReadInt16();
                i += 2;
                // xa and xb still hold the last significand bits here. They are only reset when a
                // value is negative.
                if (sa < 0) { xa = 1; sa = -sa; }
                if (sb < 0) { xb = 1; sb = -sb; }

                c[pos] += xa ^ xb;
                r.EncodeBitWith(xa, xb, p[pos++]);            // sign

                for (int j = 0; j < 9; ++j)      // exponent
                {
                    xa = (sa >> j) & 1;
                    xb = (sb >> j) & 1;
                    c[pos] += xa ^ xb;
                    r.EncodeBitWith(xa, xb, p[pos++]);
                }

                byte ba = bp.ReadByte();     // mode
                byte bb = t.ReadByte();
                ++i;
                // The whole mode byte is used as a bit, so this assumes it holds 0 or 1.
                c[pos] += ba ^ bb;
                r.EncodeBitWith(ba, bb, p[pos++]);
            }
        }
    }
}
