/*
 * Compresses a grid of fixed-width cells with a binary range coder, modeling each cell against the
 * one before it. Encode first fills xorBuffer through ComputeXor, where the pluggable Combiner
 * merges each cell with its reference. The reference is the previous cell in the same plane, or,
 * for a plane's first cell, the first cell of the previous plane. Plane by plane, Encode then
 * passes each combined cell and its reference's combined cell to the pluggable Updater, which
 * codes bits against per-slot probabilities and counts mismatches. After every plane, the
 * probabilities are recomputed from those counts. PlaneCombiners and ModelUpdaters supply a
 * bytewise xor pair and a split-float pair.
 */
using System;
using System.IO;
using VALSANO.Reactor;

namespace Codec
{
    class PlaneCoder
    {
        /// <summary>
        /// Reused across Encode calls; Begin points it at a new output writer each time.
        /// </summary>
        private RangeEncoder encoder = new RangeEncoder();
        /// <summary>
        /// Holds the combined cells: ByteWidth * Planes * Rows bytes, with cell (i, j) at offset (i
        /// * Rows + j) * ByteWidth.
        /// </summary>
        private byte[] xorBuffer;
        private MemoryStream xorStream;
        /// <summary>
        /// Holds one probability and one mismatch counter per model slot, ModelCount in all. They
        /// are reallocated only when ModelCount changes and otherwise reset at the start of each
        /// Encode.
        /// </summary>
        private uint[] probabilities;
        private int[] mismatchCounts;
        /// <summary>
        /// Set to Rows and used as the divisor when probabilities are adapted after each plane.
        /// </summary>
        private int columnCount = 1;
        public delegate void PlaneCombiner(BinaryReader original, BinaryReader previous, BinaryWriter result, int size);
        public delegate void ModelUpdater(RangeEncoder encoder, uint[] probabilities, int[] counts,
                                BinaryReader xor, BinaryReader previousXor, int size);

        /// <summary>
        /// Width is the byte size of a cell in Bits, and ByteWidth the byte size of a combined cell
        /// in xorBuffer. CombineSplitDeltas writes 7 bytes per 4 read, so a 12-byte cell needs
        /// ByteWidth 21. UpdateModelInts then uses 36 slots per 7 bytes, so ModelCount becomes 108.
        /// </summary>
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

            /// <summary>
            /// Pairs CombineXor with UpdateModelBits, so ByteWidth equals Width and there are 8
            /// model slots per byte.
            /// </summary>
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

            public CodingParams(byte[] data, int rowCount, int colCount, int bytesPerCell, int bytesPerXor, int bitsPerCell, PlaneCombiner combiner, ModelUpdater updater)
            {
                Bits = data;
                Planes = rowCount;
                Rows = colCount;
                Width = bytesPerCell;
                ByteWidth = bytesPerXor;
                ModelCount = bitsPerCell;
                Combiner = combiner;
                Updater = updater;
            }
        }

        /*
         * Compress the given array by xoring each cell against the cell
         * before it.
         */
        public byte[] Encode(CodingParams parameters)
        {
            // Returns null unless Bits holds exactly Planes * Rows * Width bytes. For example, 2
            // planes of 4 cells of 3 bytes need 24 bytes.
            int expectedLength = parameters.Planes * parameters.Rows * parameters.Width;
            if (parameters.Bits == null || parameters.Bits.Length != expectedLength)
                return null;

            if (probabilities == null || probabilities.Length != parameters.ModelCount)
            {
                probabilities = new uint[parameters.ModelCount];
                for (int i = 0; i < probabilities.Length; ++i)
                    probabilities[i] = RangeCoderBase.InitialProb;
                mismatchCounts = new int[parameters.ModelCount];
            }
            else
            {
                for (int i = 0; i < probabilities.Length; ++i)
                {
                    probabilities[i] = RangeCoderBase.InitialProb;
                    mismatchCounts[i] = 0;
                }
            }
            columnCount = parameters.Rows;
            MemoryStream output = new MemoryStream();
            BinaryWriter outputWriter = new BinaryWriter(output);

            encoder.Begin(outputWriter);
            // A fresh buffer is created on each call. After ComputeXor fills it, two readers over
            // the same buffer replay it, one at the current cell and one at its reference.
            xorBuffer = new byte[parameters.ByteWidth * parameters.Planes * parameters.Rows];
            xorStream = new MemoryStream(xorBuffer);

            ComputeXor(parameters);

            BinaryReader xor = new BinaryReader(xorStream);
            MemoryStream previousStream = new MemoryStream(xorBuffer);
            BinaryReader previous = new BinaryReader(previousStream);

            // Write the data.
            for (int i = 0; i < parameters.Planes; ++i)
            {
                // The first cell of the first plane has no reference. It is coded straight from
                // Bits, eight bits per byte starting at the least significant, all at InitialProb.
                if (i == 0)
                {
                    // No reference point for the first line. Store in
                    // binary.
                    for (int j = 0; j < parameters.Width; j++)
                    {
                        byte b = parameters.Bits[j];
                        for (int k = 0; k < 8; k++)
                            encoder.EncodeBit((b >> k) & 1, RangeCoderBase.InitialProb);
                    }
                }
                else
                {
                    // A later plane's first combined cell is coded against the previous plane's
                    // first combined cell, the same pairing ComputeXor used.
                    xorStream.Position = i * parameters.Rows * parameters.ByteWidth;
                    previousStream.Position = (i - 1) * parameters.Rows * parameters.ByteWidth;
                    parameters.Updater(encoder, probabilities, mismatchCounts, xor, previous, parameters.ByteWidth);
                }

                // From index 1 onward, each combined cell is coded against the combined cell just
                // before it in the same plane. In plane 0, cell 1 therefore meets the zeroed cell
                // 0.
                for (int j = 1; j < parameters.Rows; ++j)
                {
                    xorStream.Position = (i * parameters.Rows + j) * parameters.ByteWidth;
                    previousStream.Position = (i * parameters.Rows + j - 1) * parameters.ByteWidth;
                    parameters.Updater(encoder, probabilities, mismatchCounts, xor, previous, parameters.ByteWidth);  // Compress.
                }

                // A slot's probability becomes its mismatch share scaled from 2^31, then clamped.
                // With 8 cells per plane and 2 mismatches in a slot, the value is 2147483648 / 8 *
                // 2 = 536870912 before clamping.
                for (int j = 0; j < probabilities.Length; ++j)     // Adapt!
                    probabilities[j] = RangeCoderBase.ClampProbability((uint)(2147483648L / columnCount * mismatchCounts[j]));

                // The counters are cleared so the next plane adapts only to its own mismatches.
                Array.Clear(mismatchCounts, 0, mismatchCounts.Length);
            }

            encoder.Flush();

            // GetBuffer returns the whole internal array, which can be longer than the written
            // data, so only GetByteCount bytes are copied out.
            byte[] outputArray = new byte[encoder.GetByteCount()];
            Buffer.BlockCopy(output.GetBuffer(), 0, outputArray, 0, outputArray.Length);
            return outputArray;
        }

        /// <summary>
        /// Uses two readers over Bits, one for the current cell and one for its reference. Before
        /// each Combiner call it repositions both readers and the writer, so every call reads
        /// exactly Width bytes from each.
        /// </summary>
        private void ComputeXor(CodingParams parameters)
        {
            MemoryStream original = new MemoryStream(parameters.Bits);
            BinaryReader orig = new BinaryReader(original);

            MemoryStream currentOriginal = new MemoryStream(parameters.Bits);
            BinaryReader currentOrig = new BinaryReader(currentOriginal);

            BinaryWriter xor = new BinaryWriter(xorStream);

            for (int i = 0; i < parameters.Planes; ++i)
            {
                if (i == 0)
                {
                    // First line. XOR against a bunch of 0s.
                    byte g = 0;
                    // These ByteWidth zero bytes fill combined cell (0, 0). Encode uses them as
                    // the reference for cell (0, 1).
                    for (int j = 0; j < parameters.ByteWidth; ++j)
                        xor.Write(g);
                }
                else
                {
                    currentOriginal.Position = i * parameters.Rows * parameters.Width;
                    original.Position = (i - 1) * parameters.Rows * parameters.Width;
                    xorStream.Position = i * parameters.Rows * parameters.ByteWidth;
                    parameters.Combiner(currentOrig, orig, xor, parameters.Width);
                }

                for (int j = 1; j < parameters.Rows; ++j)
                {
                    currentOriginal.Position = (i * parameters.Rows + j) * parameters.Width;
                    original.Position = (i * parameters.Rows + j - 1) * parameters.Width;
                    xorStream.Position = (i * parameters.Rows + j) * parameters.ByteWidth;
                    parameters.Combiner(currentOrig, orig, xor, parameters.Width);
                }
            }
        }
    }

    class PlaneCombiners
    {
        /// <summary>
        /// Xors size bytes pairwise. Identical cells give all-zero output, which is what the model
        /// updaters code most cheaply against a zero reference.
        /// </summary>
        public static void CombineXor(BinaryReader original, BinaryReader previous, BinaryWriter result, int size)
        {
            for (int i = 0; i < size; ++i)
                result.Write((byte)(original.ReadByte() ^ previous.ReadByte()));
        }

        /// <summary>
        /// Reads one int per 4 bytes of size and writes 7 bytes for it: a 4-byte mantissa difference,
        /// a 2-byte exponent difference and a 1-byte sign xor.
        /// </summary>
        public static void CombineSplitDeltas(BinaryReader original, BinaryReader previous, BinaryWriter result, int size)
        {
            // Only whole 4-byte groups are read. Any remainder of size beyond a multiple of 4 is
            // left untouched.
            int count = size / 4;
            for (int i = 0; i < count; ++i)
            {
                // Split into mantissa (23 bits), exponent and sign.
                int n = original.ReadInt32();
                int mantissa = n & 0x7FFFFF;                //  8 388 607
                int exponent = (n & 0x7F800000) >> 23;      //  2 139 095 040
                int sign = (n >> 31) & 1;
                int xor = previous.ReadInt32();
                int mantissa_xor = xor & 0x7FFFFF;                //  8 388 607
                int exponent_xor = (xor & 0x7F800000) >> 23;      //  2 139 095 040
                int sign_xor = (xor >> 31) & 1;

                // The mantissa difference is written as a 4-byte int, the exponent difference as a
                // short and the sign xor as one byte, 7 bytes per input int. For example,
                // mantissas 5 and 3 write 2.
                result.Write(mantissa - mantissa_xor);
                result.Write((short)(exponent - exponent_xor));
                result.Write((byte)(sign ^ sign_xor));
            }
        }
    }

    class ModelUpdaters
    {
        /// <summary>
        /// Each bit goes through its own model slot, which is size * 8 slots in all. The probability
        /// is flipped when the reference bit is 1, and every bit that differs from the reference is
        /// counted.
        /// </summary>
        public static void UpdateModelBits(RangeEncoder encoder, uint[] probabilities, int[] counts, BinaryReader xor, BinaryReader previousXor, int size)
        {
            // pos runs from 0 to size * 8 - 1, so probabilities and counts must have at least that
            // many entries.
            int pos = 0;
            for (int i = 0; i < size; ++i)
            {
                byte bo = xor.ReadByte();
                byte x = previousXor.ReadByte();
                int b = 0;
                int xb = 0;

                for (int j = 0; j < 8; ++j)
                {
                    b = (bo >> j) & 1;
                    xb = (x >> j) & 1;
                    if (b != xb)
                        ++counts[pos];
                    encoder.EncodeBit(b, xb == 0 ? probabilities[pos] : RangeCoderBase.HalfRange - probabilities[pos]);
                    ++pos;
                }
            }
        }

        /// <summary>
        /// Reads groups in the 7-byte layout CombineSplitDeltas writes: an int, a short and one
        /// byte, with i advancing by 4, 2 and 1. Each group uses 36 model slots: the int's sign and
        /// low 24 bits, the short's sign and low 9 bits, and the final byte.
        /// </summary>
        public static void UpdateModelInts(RangeEncoder encoder, uint[] probabilities, int[] counts, BinaryReader xor, BinaryReader previousXor, int size)
        {
            int pos = 0;
            int i = 0;
            while (i < size)
            {
                int xa = 0, xb = 0;
                int fa = xor.ReadInt32();
                int fb = previousXor.ReadInt32();
                i += 4;
                // A negative value is split into a sign flag and its magnitude before the bits are
                // coded. For example, -3 gives sign 1 and low bits 011.
                if (fa < 0) { xa = 1; fa = -fa; }
                if (fb < 0) { xb = 1; fb = -fb; }

                // Every bit where the current and reference differ adds to that slot's count,
                // which drives adaptation after the plane.
                counts[pos] += xa ^ xb;
                encoder.EncodeBitWith(xa, xb, probabilities[pos++]);            // sign

                for (int j = 0; j < 24; ++j)     // significand
                {
                    xa = (fa >> j) & 1;
                    xb = (fb >> j) & 1;
                    counts[pos] += xa ^ xb;
                    encoder.EncodeBitWith(xa, xb, probabilities[pos++]);
                }

                int sa = xor.ReadInt16();
                int sb = previousXor.ReadInt16();
                i += 2;
                if (sa < 0) { xa = 1; sa = -sa; }
                if (sb < 0) { xb = 1; sb = -sb; }

                counts[pos] += xa ^ xb;
                encoder.EncodeBitWith(xa, xb, probabilities[pos++]);            // sign

                for (int j = 0; j < 9; ++j)      // exponent
                {
                    xa = (sa >> j) & 1;
                    xb = (sb >> j) & 1;
                    counts[pos] += xa ^ xb;
                    encoder.EncodeBitWith(xa, xb, probabilities[pos++]);
                }

                // The final byte is coded as a single value with one slot, not bit by bit.
                byte ba = xor.ReadByte();     // mode
                byte bb = previousXor.ReadByte();
                ++i;
                counts[pos] += ba ^ bb;
                encoder.EncodeBitWith(ba, bb, probabilities[pos++]);
            }
        }
    }
}
