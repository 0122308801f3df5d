/*
 * Implements an adaptive binary range coder for fixed-size blocks of rows, together with the
 * probability models that drive it. BlockEncoder buffers a block and codes either per-row flag
 * bytes or row headers, then codes each row's words bit by bit through RangeEncoder. BlockDecoder
 * reads the same bits in the same order through RangeDecoder and writes the rows out again. Each
 * bit is coded with a probability on a 31-bit scale taken from one of three ProbabilityModel
 * instances: a shared default, a static model loaded from bytes, or a per-instance adaptive model
 * rebuilt after each block from BitStatistics counts. Rows of 58 bytes take the flag-byte path,
 * and every other row size takes the row-header and pair-bit path.
 */
using System.IO;
using System;
using VALSANO.Reactor;

namespace Codec
{
    using VALSANO.Compression;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// Holds the probability tables, where each entry is the chance of a 1 bit scaled so that 2^31
    /// means certainty. The default constructor starts every entry at 2^30, which is even odds on
    /// that scale.
    /// </summary>
    internal class ProbabilityModel : BaseEncoderModel
    {
        /// <summary>
        /// One entry per bit of a flag byte, used by the 58-byte row path.
        /// </summary>
        public uint[] LowProbs = null;
        /// <summary>
        /// Row-header slots, laid out in the fixed 58-slot order described at DecodeRowHeaders.
        /// </summary>
        public uint[] MidProbs = null;
        /// <summary>
        /// Indexed by the row's previous flag: [0] is used after a 0 and [1] after a 1.
        /// </summary>
        public uint[] FlagProbs = null;
        /// <summary>
        /// Row 0 is used when the same row's previous pair bit was 0 and row 1 when it was 1; the
        /// columns are bit positions 0..11.
        /// </summary>
        public uint[,] PairProbs = null;

        /// <summary>
        /// Deserialize rejects any version number not in this set.
        /// </summary>
        private static readonly HashSet<ushort> SupportedVersions = new HashSet<ushort>() { 1 };

        /// <summary>
        /// Counts the adaptive tables are rebuilt from; UpdateLowStats and UpdateMidStats replace
        /// these with the counts passed in.
        /// </summary>
        private BitStatistics lowStats;
        private BitStatistics midStats;
        /// <summary>
        /// Has thirteen slots: 0..11 for pair bit positions, and 12 for the row flag that feeds
        /// FlagProbs.
        /// </summary>
        private BitStatistics pairStats;
            
        public ProbabilityModel()
        {
            FlagProbs = new uint[2] {RangeCoderBase.ClampProbability(1073741824), RangeCoderBase.ClampProbability(1073741824)};
                
            LowProbs = new uint[8];
            for (int i = 0; i < 8; i++)
            {
                LowProbs[i] = RangeCoderBase.ClampProbability(1073741824);
            }

            MidProbs = new uint[58];
            for (int i = 0; i < 58; i++)
            {
                MidProbs[i] = RangeCoderBase.ClampProbability(1073741824);
            }

            PairProbs = new uint[2,12];
            for (int i = 0; i < 12; i++)
            {
                PairProbs[0,i] = RangeCoderBase.ClampProbability(1073741824);
                PairProbs[1,i] = RangeCoderBase.ClampProbability(1073741824);
            }

            // Each size matches the table it feeds; pairStats has one extra slot for the row flag.
            lowStats = new BitStatistics(8);
            midStats = new BitStatistics(58);
            pairStats = new BitStatistics(13);
        }

        /// <summary>
        /// Copies only the probability tables; the statistics fields stay null in the copy.
        /// </summary>
        public ProbabilityModel(ProbabilityModel model)
        {
            FlagProbs = new uint[2];

            LowProbs = new uint[8];
            
            MidProbs = new uint[58];

            PairProbs = new uint[2,12];

            System.Array.Copy(model.LowProbs, LowProbs, 8);
            System.Array.Copy(model.MidProbs, MidProbs, 58);
            System.Array.Copy(model.FlagProbs, FlagProbs, FlagProbs.Length);
            // Array.Copy treats the 2x12 array as 24 contiguous elements, so Length here is the
            // total count of cells.
            System.Array.Copy(model.PairProbs, PairProbs, PairProbs.Length);
        }

        ~ProbabilityModel()
        {
        }

        public override byte CompressorId()
        {
            return 4;
        }

        public override ushort Version()
        {
            return 1;
        }

        /// <summary>
        /// Writes the stored version as a 2-byte value, then 8 LowProbs, 58 MidProbs, 2 FlagProbs
        /// and the 24 PairProbs row by row. Each probability is a 4-byte little-endian value, 370
        /// bytes in all, in the order Deserialize reads them back.
        /// </summary>
        public override void Serialize(BinaryWriter writer)
        {
            writer.Write(m_version);

            for (int i = 0; i < LowProbs.Length; i++)
            {
                writer.Write(LowProbs[i]);
            }
            
            for (int i = 0; i < MidProbs.Length; i++)
            {
                writer.Write(MidProbs[i]);
            }

            for (int i = 0; i < FlagProbs.Length; i++)
            {
                writer.Write(FlagProbs[i]);
            }

            for( int i = 0; i < PairProbs.GetLength(0); i++)
            {
                for (int j = 0; j < PairProbs.GetLength(1); j++)
                {
                    writer.Write(PairProbs[i, j]);
                }
            }
        }

        /// <summary>
        /// Reads the layout that Serialize writes. On a short buffer, an unsupported version, or a
        /// payload that is not exactly 368 bytes after the header, it logs and returns false before
        /// touching any table. m_version is set as soon as the version check passes.
        /// </summary>
        public override bool Deserialize(byte[] modelData)
        {
            int index = 0;
            int headerSize = 2;

            if (modelData.Length < headerSize)
            {
                ksLog.Error(this, "Model data size is shorter than expected header size.");
                return false;
            }

            ushort version = BitConverter.ToUInt16(modelData, index);
            index += 2;

            if(!SupportedVersions.Contains(version))
            {
                ksLog.Error(this, "Unsupported model version: " + version);
                return false;
            }

            m_version = version;

            int modelDataSize = modelData.Length - headerSize;
            // Example: (8 + 58 + 2 + 24) * 4 = 368 bytes are required after the two-byte version;
            // PairProbs.Length counts all 24 cells.
            int expectedDataSize = (LowProbs.Length + MidProbs.Length + FlagProbs.Length + PairProbs.Length) * 4;
            if (modelDataSize != expectedDataSize)
            {
                ksLog.Error(this, "Wrong model data length. Expected: " + expectedDataSize + ". Model length in file: " + modelDataSize);
                return false;
            }

            try
            {
                // Fills the tables in the same order Serialize wrote them, advancing index by 4
                // per value.
                for(int i = 0; i < LowProbs.Length; i++)
                {
                    LowProbs[i] = BitConverter.ToUInt32(modelData, index);
                    index += 4;
                }
                for (int i = 0; i < MidProbs.Length; i++)
                {
                    MidProbs[i] = BitConverter.ToUInt32(modelData, index);
                    index += 4;
                }
                for (int i = 0; i < FlagProbs.Length; i++)
                {
                    FlagProbs[i] = BitConverter.ToUInt32(modelData, index);
                    index += 4;
                }
                for (int i = 0; i < PairProbs.GetLength(0); i++)
                {
                    for (int j = 0; j < PairProbs.GetLength(1); j++)
                    {
                        PairProbs[i, j] = BitConverter.ToUInt32(modelData, index);
                        index += 4;
                    }
                }
                return true;
            }
            catch(Exception e)
            {
                ksLog.Error(this, "Failed to set model.", e);
                return false;
            }
            
        }



        /// <summary>
        /// Reads 8 four-byte values into LowProbs starting at index, and advances index by 32.
        /// </summary>
        public void ReadLowProbs(byte[] data, ref int index)
        {
            for (int i = 0; i < LowProbs.Length; i++)
            {
                LowProbs[i] = BitConverter.ToUInt32(data, index);
                index += 4;
            }
        }

        /// <summary>
        /// Reads MidProbs, FlagProbs and PairProbs in serialization order, 84 values or 336 bytes,
        /// advancing index past them.
        /// </summary>
        public void ReadHighProbs(byte[] data, ref int index)
        {
            for (int i = 0; i < MidProbs.Length; i++)
            {
                MidProbs[i] = BitConverter.ToUInt32(data, index);
                index += 4;
            }
            for (int i = 0; i < FlagProbs.Length; i++)
            {
                FlagProbs[i] = BitConverter.ToUInt32(data, index);
                index += 4;
            }
            for (int i = 0; i < PairProbs.GetLength(0); i++)
            {
                for (int j = 0; j < PairProbs.GetLength(1); j++)
                {
                    PairProbs[i, j] = BitConverter.ToUInt32(data, index);
                    index += 4;
                }
            }
        }

        /// <summary>
        /// Recomputes tables from the current statistics: true rebuilds LowProbs only, false
        /// rebuilds MidProbs, FlagProbs and PairProbs. Calling it twice with unchanged statistics
        /// produces the same tables.
        /// </summary>
        public void RebuildProbs(bool low)
        {
            if (low)
            {
                for (int i = 0; i < lowStats.Totals.Length; i++ )
                {
                    LowProbs[i] = ComputeProbability(lowStats.Totals[i], lowStats.Ones[i]);
                }
            }
            else
            {
                for (int i = 0; i < midStats.Totals.Length; i++)
                {
                    MidProbs[i] = ComputeProbability(midStats.Totals[i], midStats.Ones[i]);
                }

                // For flag and pair slots, Ones counts changes from the previous value. Index 0
                // (previous value 0) therefore gets the chance of a change, which is the chance of
                // a 1.
                FlagProbs[0] = ComputeProbability(pairStats.Totals[12], pairStats.Ones[12]);
                // After a previous 1, a 1 means no change, so the probability is the complement:
                // 2^31 minus the change probability. Example: a change probability of 0x20000000
                // gives 0x60000000.
                FlagProbs[1] = ((uint)0x80000000) - FlagProbs[0];

                for (int i = 0; i < 12; i++)
                {
                    PairProbs[0, i] = ComputeProbability(pairStats.Totals[i], pairStats.Ones[i]);
                    PairProbs[1, i] = ((uint)0x80000000) - PairProbs[0, i];
                }
            }
        }

        /// <summary>
        /// Scales ones/total to 2^31, dividing before multiplying so the product stays within a
        /// long. Fewer than two samples give even odds (2^30). Example: total 10, ones 3 gives
        /// 2147483648 / 10 = 214748364, times 3 = 644245092. All ones reaches 2^31 and is clamped
        /// to 0x7FFFFFFF; zero ones is clamped up to 1.
        /// </summary>
        private uint ComputeProbability(long total, long ones)
        {
            if (total < 2)
            {
                return 1073741824;
            }
            return RangeCoderBase.ClampProbability((uint)((1L << 31) / total * ones));
        }

        /// <summary>
        /// Replaces the model's low counts with a copy of stats and rebuilds LowProbs. It does not
        /// add to earlier counts, so the block coders pass their running totals.
        /// </summary>
        public void UpdateLowStats(BitStatistics stats)
        {
            lowStats.Reset();
            lowStats.Accumulate(stats);
            RebuildProbs(true);
        }

        /// <summary>
        /// Replaces the mid and pair counts with copies of the arguments, then rebuilds MidProbs,
        /// FlagProbs and PairProbs.
        /// </summary>
        public void UpdateMidStats(BitStatistics mid, BitStatistics pair)
        {
            midStats.Reset();
            pairStats.Reset();
            midStats.Accumulate(mid);
            pairStats.Accumulate(pair);
            RebuildProbs(false);
        }
    }

    /// <summary>
    /// Per-slot counters for one model. Totals is how many bits were coded in each slot, and Ones
    /// is how many were 1 (or, for flag and pair slots, how many differed from the previous value).
    /// BlockCount counts coded rows.
    /// </summary>
    internal class BitStatistics
    {
        public uint BlockCount;
        public long[] Totals;
        public long[] Ones;

        public BitStatistics(uint size)
        {
            Totals = new long[size];
            Ones = new long[size];
        }

        public void Reset()
        {
            BlockCount = 0;
            System.Array.Clear(Totals, 0, Totals.Length);
            System.Array.Clear(Ones, 0, Ones.Length);
        }

        /// <summary>
        /// Adds other slot by slot; other must have at least as many slots as this instance.
        /// </summary>
        public void Accumulate(BitStatistics other)
        {
            BlockCount += other.BlockCount;
            for (int i = 0; i < Totals.Length; i++)
            {
                Totals[i] += other.Totals[i];
                Ones[i] += other.Ones[i];
            }
        }

        /// <summary>
        /// Subtracts slot by slot, stopping at zero instead of going negative, and BlockCount
        /// saturates the same way. Example: a Totals entry of 5 minus 7 becomes 0.
        /// </summary>
        public void Subtract(BitStatistics other)
        {
            if (BlockCount > other.BlockCount)
            {
                BlockCount -= other.BlockCount;
            }
            else
            {
                BlockCount = 0;
            }
            for (int i = 0; i < Totals.Length; i++)
            {
                if (Totals[i] > other.Totals[i])
                {
                    Totals[i] -= other.Totals[i];
                }
                else
                {
                    Totals[i] = 0;
                }

                if (Ones[i] > other.Ones[i])
                {
                    Ones[i] -= other.Ones[i];
                }
                else
                {
                    Ones[i] = 0;
                }
            }
        }

        /// <summary>
        /// Reads BlockCount, then all Totals, then all Ones, each as a 4-byte value, advancing
        /// index. A size-8 instance consumes 4 + 32 + 32 = 68 bytes.
        /// </summary>
        public void ReadFrom(byte[] data, ref int index)
        {
            BlockCount = BitConverter.ToUInt32(data, index);
            index += 4;
            for (int i = 0; i < Totals.Length; i++)
            {
                Totals[i] = BitConverter.ToUInt32(data, index);
                index += 4;
            }
            for (int i = 0; i < Ones.Length; i++)
            {
                Ones[i] = BitConverter.ToUInt32(data, index);
                index += 4;
            }
        }
    }
}

namespace Codec
{
    /// <summary>
    /// Shared state and constants for the range coder. Low and High bound the current interval,
    /// probabilities use 31 fractional bits, and a byte is shifted out once Low and High agree in
    /// their top 8 bits.
    /// </summary>
    internal class RangeCoderBase
    {
        public const int ByteBits = 8;
        public const int TopBitShift = 32 - 8;
        public const int ProbBits = 31;
        /// <summary>
        /// Probability 1 on the 31-bit scale; HalfRange - p gives the complement of p.
        /// </summary>
        public const uint HalfRange = 1u << 31;
        /// <summary>
        /// Even odds, 2^30 on the 31-bit scale, the same value as the literal 1073741824 used
        /// elsewhere.
        /// </summary>
        public const uint InitialProb = 1 << 30;
        protected uint Low;
        protected uint High;

        /// <summary>
        /// Keeps a probability in 1..0x7FFFFFFF. The upper limit keeps bound below High, so a 0 bit
        /// always keeps a non-empty subinterval.
        /// </summary>
        public static uint ClampProbability(uint probability)
        {
            return Math.Max(Math.Min(probability, 0x7FFFFFFF), 1);
        }
    }
}

namespace Codec
{
    using System.IO;
    using VALSANO.Compression;

    /// <summary>
    /// Mirrors RangeEncoder: code holds the next 32 bits of input, and comparing it against the
    /// same bound the encoder computed recovers each bit.
    /// </summary>
    internal class RangeDecoder : RangeCoderBase
    {
        private uint code;
        private BinaryReader reader;

        public RangeDecoder()
        {
            Low = 0;
            High = 0xFFFFFFFF;
            code = 0;
        }

        /// <summary>
        /// Primes code with the first four bytes, most significant first, matching the encoder's
        /// output from the top of Low.
        /// </summary>
        public void Begin(BinaryReader input)
        {
            Low = 0;
            High = 0xFFFFFFFF;
            reader = input;
            code = 0;
            for (int i = 0; i < 4; i++)
            {
                code = (code << ByteBits) | ReadNextByte();
            }
        }

        /// <summary>
        /// Past the end of the stream it returns zero bytes, matching the trailing zero bytes that
        /// Flush does not write.
        /// </summary>
        private byte ReadNextByte()
        {
            if (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                return reader.ReadByte();
            }
            return 0;
        }

        /// <summary>
        /// A 1 bit takes the lower part [Low, bound] of the interval and a 0 the upper part
        /// [bound+1, High], so probability is the chance of a 1. Example: Low 0, High 0xFFFFFFFF
        /// and p = 2^30 give bound 0x7FFFFFFF, so a code of 0x80000000 decodes as 0.
        /// </summary>
        public int DecodeBit(uint probability)
        {
            int bit;
            // The product is formed in 64 bits because (High - Low) * probability can need 63 bits
            // before the shift.
            uint bound = (uint)(Low + ((ulong)(High - Low) * probability >> ProbBits));
            if (code <= bound)
            {
                High = bound;
                bit = 1;
            }
            else
            {
                Low = bound + 1;
                bit = 0;
            }
            // While the top bytes of Low and High match, that byte is settled. It is shifted out
            // of Low, High and code, and the next input byte is pulled into code in the order the
            // encoder wrote it.
            while ((Low ^ High) < (1 << TopBitShift))
            {
                code = (code << ByteBits) | ReadNextByte();
                Low <<= ByteBits;
                High = (High << ByteBits) | 0xFF;
            }
            return bit;
        }

        /// <summary>
        /// With a nonzero context the probability is complemented, so p becomes the chance of a 0.
        /// </summary>
        public int DecodeBitWith(int context, uint probability)
        {
            return DecodeBit(context == 0 ? probability : HalfRange - probability);
        }
    }

    /// <summary>
    /// Emits settled bytes as the interval narrows; byteCount totals every byte written since
    /// Begin, across blocks and flushes.
    /// </summary>
    internal class RangeEncoder : RangeCoderBase
    {
        private BinaryWriter writer;
        private int byteCount;

        public RangeEncoder()
        {
            Low = 0;
            High = 0xFFFFFFFF;
            byteCount = 0;
        }

        public void Begin(BinaryWriter writer)
        {
            Low = 0;
            High = 0xFFFFFFFF;
            this.writer = writer;
            byteCount = 0;
        }

        public int GetByteCount()
        {
            return byteCount;
        }

        /// <summary>
        /// Narrows the interval exactly as DecodeBit does. Any symbol greater than 0 codes a 1, so
        /// callers can pass masked values such as 4 or 128 directly.
        /// </summary>
        public void EncodeBit(int symbol, uint probability)
        {
            uint bound = (uint)(Low + ((ulong)(High - Low) * probability >> ProbBits));
            if (symbol > 0)
            {
                High = bound;
                // Each renormalization writes the top byte that Low and High share, then widens
                // High by shifting in ones.
                while ((Low ^ High) < (1 << TopBitShift))
                {
                    writer.Write((byte)(Low >> (32 - ByteBits)));
                    byteCount++;
                    Low <<= ByteBits;
                    High = (High << ByteBits) | 0xFF;
                }
                return;
            }
            else
            {
                Low = bound + 1;
                while ((Low ^ High) < (1 << TopBitShift))
                {
                    writer.Write((byte)(Low >> (32 - ByteBits)));
                    byteCount++;
                    Low <<= ByteBits;
                    High = (High << ByteBits) | 0xFF;
                }
                return;
            }
        }

        public void EncodeBitWith(int symbol, int context, uint probability)
        {
            EncodeBit(symbol, context == 0 ? probability : HalfRange - probability);
        }

        /// <summary>
        /// Chooses a final Low inside [Low, High] with as many trailing zero bytes as possible,
        /// trying a 3-byte, then 2-byte, then 1-byte round-up. It then writes Low's bytes from the
        /// top until only zeros remain. Example: Low 0x12345678 and High 0x13FFFFFF round to
        /// 0x13000000, so the single byte 0x13 is written.
        /// </summary>
        public void Flush()
        {
            for (uint mask = (1 << 24) - 1; mask > 0; mask >>= ByteBits)
            {
                // Skips a mask when Low | mask is all ones, because Low + mask would then wrap
                // past 32 bits.
                if ((Low | mask) != 0xFFFFFFFF)
                {
                    uint rounded = (Low + mask) & ~mask;
                    if (rounded <= High)
                    {
                        Low = rounded;
                        break;
                    }
                }
            }

            // Trailing zero bytes are not written; the decoder's ReadNextByte supplies zeros in
            // their place.
            while (Low > 0)
            {
                writer.Write((byte)(Low >> (32 - ByteBits)));
                byteCount++;
                Low <<= ByteBits;
            }
        }
    }

    /// <summary>
    /// Decodes one block of rows at a time. Start binds the context and range decoder, then each
    /// DecodeBlock reads the header section and every row, writes the rows to context.Output and
    /// updates the adaptive model. The loaded model and the saved-model flags are static and shared
    /// by every instance.
    /// </summary>
    internal class BlockDecoder
    {
        /// <summary>
        /// Null or empty data clears the loaded model and the saved flags, and counts as success.
        /// Otherwise the data is deserialized into the loaded model, reusing an existing instance,
        /// and both saved flags are set on success. A failed parse clears the model and the flags
        /// and returns false.
        /// </summary>
        public static bool LoadModel(byte[] modelData)
        {
            if (modelData == null || modelData.Length == 0)
            {
                SetSavedFlags(false, false);
                loadedModel = null;
                return modelData == null || modelData.Length == 0;
            }

            if (loadedModel == null)
            {
                loadedModel = new ProbabilityModel();
            }

            if (loadedModel.Deserialize(modelData))
            {
                SetSavedFlags(true, true);
                return true;
            }

            SetSavedFlags(false, false);
            loadedModel = null;

            return false;
        }

        /// <summary>
        /// Sets both the low and mid saved-model flags to useSaved.
        /// </summary>
        public static void SetSavedFlags(bool useSaved, bool secondary)
        {
            useSavedLowModel = useSaved;
            useSavedMidModel = useSaved;
        }

        private const int VersionFieldSize = 2;
        private static ProbabilityModel loadedModel = null;
        private static bool useSavedLowModel = false;
        private static bool useSavedMidModel = false;
        private RangeDecoder decoder = new RangeDecoder();
        private readonly BlockState state = new BlockState();
        private CodecContext context = null;
        private int rowCount = 0;
        private int rowSize = 0;
        private bool useDefaultModel = false;
        /// <summary>
        /// Each row's flag from the previous block; it selects FlagProbs[0] or FlagProbs[1] for
        /// that row.
        /// </summary>
        private bool[] previousFlags = new bool[0];
        /// <summary>
        /// Each row's pair bits from the previous block, used as the per-bit context for PairProbs.
        /// </summary>
        private ushort[] previousPairs = new ushort[0];
        /// <summary>
        /// Shared by every instance; only adaptiveModel is updated from statistics.
        /// </summary>
        private static readonly ProbabilityModel defaultModel = new ProbabilityModel();
        private BitStatistics lowStats = null;
        private BitStatistics midStats = null;
        private BitStatistics pairStats = null;
        private ProbabilityModel adaptiveModel = new ProbabilityModel();
        /// <summary>
        /// Active row count of the last non-default block. It sets the MidProbs floor for the next
        /// block, and ReadHeader can seed it.
        /// </summary>
        private uint previousActiveRows = 0;
        private uint activeRows = 0;

        public BlockDecoder()
        {
        }

        /// <summary>
        /// useDefault applies only to the first DecodeBlock after Start, which clears it. Only the
        /// statistics for this row size are allocated: lowStats for 58-byte rows, midStats and
        /// pairStats otherwise.
        /// </summary>
        public void Start(CodecContext codecContext, bool useDefault = false)
        {
            context = codecContext;
            useDefaultModel = useDefault;
            rowCount = context.RowCount;
            rowSize = context.RowSize;
            state.Allocate(rowSize, rowCount);
            decoder.Begin(context.Input);
            if (rowSize == 58)
            {
                lowStats = new BitStatistics(8);
            }
            else
            {
                midStats = new BitStatistics(58);
                pairStats = new BitStatistics(13);
            }
        }

        /// <summary>
        /// Decodes the header section before the rows, the same order EncodeBlock codes them, so
        /// both sides consume bits in step. Pair tables come from the default model when it is
        /// requested or when a saved model is wanted but none is loaded, from the loaded model when
        /// saved, and otherwise from the adaptive model.
        /// </summary>
        public void DecodeBlock()
        {
            activeRows = 0;
            bool useSaved = false;
            bool isLuma = rowSize == 58;
            if (isLuma)
            {
                useSaved = useSavedLowModel;
                DecodeFlagBytes();
            }
            else
            {
                useSaved = useSavedMidModel;
                DecodeRowHeaders();
                // Keeps one pair context per row; Array.Resize zeroes any slots added when the row
                // count grows.
                Array.Resize<ushort>(ref previousPairs, rowCount);
            }
            uint[,] pairProbs;

            if (useDefaultModel || (useSaved && loadedModel == null))
            {
                pairProbs = defaultModel.PairProbs;
            }
            else if (useSaved)
            {
                pairProbs = loadedModel.PairProbs;
            }
            else
            {
                pairProbs = adaptiveModel.PairProbs;
            }

            for(int i = 0; i < rowCount; i++)
            {
                DecodeRow(i, pairProbs);
            }

            // Only the adaptive path learns: the running counts since Start replace the model's
            // statistics and rebuild its tables for the next block.
            if(!useSaved && !useDefaultModel)
            {
                if(isLuma)
                {
                    adaptiveModel.UpdateLowStats(lowStats);
                }
                else
                {
                    adaptiveModel.UpdateMidStats(midStats, pairStats);
                }
            }

            // A default-model block leaves previousActiveRows untouched, so the MidProbs floor
            // stays based on the last non-default block.
            if(!useDefaultModel)
            {
                previousActiveRows = activeRows;
            }

            useDefaultModel = false;
        }

        /// <summary>
        /// Writes one row to context.Output. Cleared 4-byte slots come out as zero words, the slot
        /// at rowSize - 2 holds 16 pair bits, and every other slot is a word whose bit count comes
        /// from state.
        /// </summary>
        private void DecodeRow(int row, uint[,] pairProbs)
        {
            bool isLuma = rowSize == 58;
            byte[] blankRow = new byte[rowSize];
            
            // 58-byte rows carry an explicit even-odds bit saying whether the row is blank. For
            // other sizes, blankness comes from state and no bit is read.
            if(isLuma)
            {
                if(decoder.DecodeBit(1073741824) == 0)
                {
                    context.Output.Write(blankRow);
                    return;
                }
            }
            else
            {
                if(state.IsRowBlank(row))
                {
                    context.Output.Write(blankRow);
                    return;
                }
            }

            activeRows++;
            int offset = 0;
            
            if(isLuma)
            {
                lowStats.BlockCount++;
            }
            else
            {
                midStats.BlockCount++;
                pairStats.BlockCount++;
                // Non-58 rows start with a zero word, and the slot loop begins at offset 4. This
                // matches the encoder, which uses that first word only as the blank test.
                context.Output.Write((uint)0x00000000);
                offset = 4;
            }

            while (offset < rowSize)
            {
                if (state.IsBitClear(row, offset))
                {
                    offset += 4;
                    context.Output.Write((uint)0x00000000);
                    continue;
                }
                byte bitCount = state.GetSample(row, offset);
                // Outside the pair slot, non-58 rows code one fewer bit, and the top bit is added
                // back below as an implied 1. Example: a sample of 5 codes 4 bits, and low bits
                // 0x5 become 0x15.
                if (!isLuma && offset < rowSize - 2)
                {
                    bitCount--;
                }
                // The pair slot is reached only when stepping by 4 from the starting offset lands
                // on rowSize - 2, as with 58-byte rows, where it is the slot at 56.
                if (offset == rowSize - 2)
                {
                    ushort pairBits = 0;
                    if (isLuma)
                    {
                        for (int i = 0; i < bitCount; i++)
                        {
                            // For the first 9 bits, a cleared slot at 4*(i+2) means the bit is 1
                            // and nothing is read; all other bits are read at even odds.
                            if (i < 9 && state.IsBitClear(row, 4 * (i + 2)))
                            {
                                pairBits |= (ushort)(1 << i);
                                continue;
                            }
                            else if (decoder.DecodeBit(RangeCoderBase.InitialProb) != 0)
                            {
                                pairBits |= (ushort)(1 << i);
                                continue;
                            }
                        }
                    }
                    else
                    {
                        // Non-58 rows test slot 4*(i+1) instead. They code each remaining bit with
                        // a context from the same row's previous pair value, so bitCount here must
                        // not exceed 12, the width of PairProbs.
                        for (int i = 0; i < bitCount; i++)
                        {
                            if (i < 9 && state.IsBitClear(row, 4 * (i + 1)))
                            {
                                pairBits |= (ushort)(1 << i);
                            }
                            else
                            {
                                int previousBit = (previousPairs[row] >> i) & 1;
                                int bit;
                                if (previousBit != 0)
                                {
                                    bit = decoder.DecodeBit(pairProbs[1, i]);
                                }
                                else
                                {
                                    bit = decoder.DecodeBit(pairProbs[0, i]);
                                }
                                if (bit != 0)
                                {
                                    pairBits |= (ushort)(1 << i);
                                }
                                // A change from the previous bit is counted as a one, which
                                // RebuildProbs turns into PairProbs[0] and its complement.
                                if (previousBit != bit)
                                {
                                    pairStats.Ones[i]++;
                                }

                                pairStats.Totals[i]++;
                            }
                        }

                        // Default-model blocks leave the row's pair context unchanged.
                        if (!useDefaultModel)
                        {
                            previousPairs[row] = pairBits;
                        }
                    }
                    context.Output.Write(pairBits);
                }
                else
                {
                    uint value = 0;
                    for (int bit = 0; bit < bitCount; bit++)
                    {
                        if (decoder.DecodeBit(RangeCoderBase.InitialProb) != 0)
                        {
                            value |= (uint)(1 << bit);
                        }
                    }
                    if (!isLuma)
                    {
                        value |= (uint)(1 << bitCount);
                    }
                    context.Output.Write(value);
                }
                offset += 4;
            }
        }

        /// <summary>
        /// Decodes one flag byte per row into PrimaryBuffer, then the skip bytes. Each half starts
        /// with a presence bit (bit 0 or bit 4) followed, when set, by two bits. The half's third
        /// bit is read only if either of those two is 1; otherwise it is set without reading.
        /// Example: a present low half with both bits 0 yields 0x09.
        /// </summary>
        public void DecodeFlagBytes()
        {
            uint[] probs = null;
            // When saved or default tables are requested, the loaded model's LowProbs are used if
            // one exists, even with useDefaultModel set.
            if (useSavedLowModel || useDefaultModel)
            {
                if (loadedModel != null)
                {
                    probs = loadedModel.LowProbs;
                }
                else
                {
                    probs = defaultModel.LowProbs;
                }
            }
            else
            {
                probs = adaptiveModel.LowProbs;
            }
            state.PrimaryBuffer = new byte[state.RowCount];
            for (int i = 0; i < state.RowCount; i++)
            {
                byte flags = 0;
                int lowPresent = decoder.DecodeBit(probs[0]);
                lowStats.Totals[0]++;
                if (lowPresent != 0)
                {
                    flags = (byte)(flags | 1);
                    lowStats.Ones[0]++;
                    int lowFirst = decoder.DecodeBit(probs[1]);
                    lowStats.Totals[1]++;
                    if (lowFirst == 1)
                    {
                        flags = (byte)(flags | (1 << 1));
                        lowStats.Ones[1]++;
                    }
                    int lowSecond = decoder.DecodeBit(probs[2]);
                    lowStats.Totals[2]++;
                    if (lowSecond == 1)
                    {
                        flags = (byte)(flags | (1 << 2));
                        lowStats.Ones[2]++;
                    }
                    if (lowFirst != 0 || lowSecond != 0)
                    {
                        int lowThird = decoder.DecodeBit(probs[3]);
                        lowStats.Totals[3]++;
                        if (lowThird == 1)
                        {
                            flags = (byte)(flags | (1 << 3));
                            lowStats.Ones[3]++;
                        }
                    }
                    else
                    {
                        flags = (byte)(flags | (1 << 3));
                    }
                }
                int highPresent = decoder.DecodeBit(probs[4]);
                lowStats.Totals[4]++;
                if (highPresent != 0)
                {
                    flags = (byte)(flags | (1 << 4));
                    lowStats.Ones[4]++;
                    int highFirst = decoder.DecodeBit(probs[5]);
                    lowStats.Totals[5]++;
                    if (highFirst == 1)
                    {
                        flags = (byte)(flags | (1 << 5));
                        lowStats.Ones[5]++;
                    }
                    int highSecond = decoder.DecodeBit(probs[6]);
                    lowStats.Totals[6]++;
                    if (highSecond == 1)
                    {
                        flags = (byte)(flags | (1 << 6));
                        lowStats.Ones[6]++;
                    }
                    if (highFirst != 0 || highSecond != 0)
                    {
                        int highThird = decoder.DecodeBit(probs[7]);
                        lowStats.Totals[7]++;
                        if (highThird == 1)
                        {
                            flags = (byte)(flags | (1 << 7));
                            lowStats.Ones[7]++;
                        }
                    }
                    else
                    {
                        flags = (byte)(flags | (1 << 7));
                    }
                }
                state.PrimaryBuffer[i] = flags;
            }
            DecodeSkipBytes();
        }

        /// <summary>
        /// Decodes ceil(Mode / 4) bytes of 6 even-odds bits each, least significant first. Example:
        /// Mode 10 gives 3 bytes, or 18 bits.
        /// </summary>
        private void DecodeSkipBytes()
        {
            int length = state.Mode / 4 + ((state.Mode % 4 == 0) ? 0 : 1);
            if (state.PackedRowBytes.Length != length)
            {
                state.PackedRowBytes = new byte[length];
            }
            for (int i = 0; i < state.PackedRowBytes.Length; i++)
            {
                byte rleSkip = 0;
                for (int j = 0; j < 6; j++)
                {
                    if (decoder.DecodeBit(RangeCoderBase.InitialProb) == 1)
                        rleSkip |= (byte)(1 << j);
                }
                state.PackedRowBytes[i] = rleSkip;
            }
        }

        /// <summary>
        /// Decodes a 10-byte header per row into PrimaryBuffer. Byte 0 holds the row flag in bit 0
        /// and group flags in bits 1..3, and bytes 1..9 hold three groups of three components.
        /// MidProbs slots are fixed: slot 0 counts the row flag, and each group then uses 19 slots
        /// (a group flag plus three components of six), giving 1 + 3*19 = 58.
        /// </summary>
        public void DecodeRowHeaders()
        {
            uint[] flagProbs = null;
            uint[] midProbs = null;
            // With the default model requested, MidProbs still come from a loaded model when one
            // exists.
            if (useDefaultModel || (useSavedMidModel && loadedModel == null))
            {
                flagProbs = defaultModel.FlagProbs;
                if(loadedModel == null)
                {
                    midProbs = defaultModel.MidProbs;
                }
                else
                {
                    midProbs = loadedModel.MidProbs;
                }
            }
            else if (useSavedMidModel)
            {
                flagProbs = loadedModel.FlagProbs;
                midProbs = loadedModel.MidProbs;
            }
            else
            {
                flagProbs = adaptiveModel.FlagProbs;
                midProbs = adaptiveModel.MidProbs;
            }

            // Only the adaptive tables reach this branch. Each MidProbs entry is clamped to
            // [2^31/N, 2^31 - 2^31/N], where N is the previous block's active row count, or reset
            // to even odds when N is 2 or less. Example: N = 8 bounds entries to
            // 0x10000000..0x70000000.
            if (!useDefaultModel && !useSavedMidModel)
            {
                for (int i = 0; i < midProbs.Length; i++)
                {
                    if (previousActiveRows > 2)
                    {
                        midProbs[i] = Math.Min(Math.Max(midProbs[i], ((uint)1 << 31) / previousActiveRows), ((uint)1 << 31) - ((uint)1 << 31) / previousActiveRows);
                    }
                    else
                    {
                        midProbs[i] = RangeCoderBase.InitialProb;
                    }
                }
            }

            int headerOffset = 0;
            int bit;
            int component;
            int j;
            Array.Resize<bool>(ref previousFlags, state.RowCount);
            // Reuses the buffer when its size already fits, but clears it, because the code below
            // only ORs set bits in.
            if (state.PrimaryBuffer.Length != state.RowCount * 10)
            {
                state.PrimaryBuffer = new byte[state.RowCount * 10];
            }
            else
            {
                Array.Clear(state.PrimaryBuffer, 0, state.PrimaryBuffer.Length);
            }

            for (int k = 0; k < state.RowCount; k++)
            {
                int probIndex = 0;
                // The row flag is coded with FlagProbs indexed by the row's previous flag, not
                // with MidProbs[0]; MidProbs slot 0 still records the count.
                if (previousFlags[k])
                {
                    bit = decoder.DecodeBit(flagProbs[1]);
                }
                else
                {
                    bit = decoder.DecodeBit(flagProbs[0]);
                }
                if (bit != 0)
                {
                    midStats.Ones[probIndex] += 1L;
                }
                // A change from the previous flag is counted in pairStats slot 12, which feeds
                // FlagProbs.
                if (previousFlags[k] != (bit != 0))
                {
                    pairStats.Ones[12]++;
                }
                pairStats.Totals[12]++;
                if (!useDefaultModel)
                {
                    // Default-model blocks keep the old flag contexts.
                    previousFlags[k] = (bit != 0);
                }
                midStats.Totals[probIndex]++;
                probIndex++;
                if (bit != 0)
                {
                    state.PrimaryBuffer[headerOffset] |= 0x1;
                    int valueOffset = headerOffset + 1;
                    for (component = 1; component <= 3; component++)
                    {
                        bit = decoder.DecodeBit(midProbs[probIndex]);
                        if (bit != 0)
                        {
                            midStats.Ones[probIndex] += 1L;
                        }
                        midStats.Totals[probIndex]++;
                        probIndex++;
                        // An absent group skips its 3 value bytes and its 18 component slots, so
                        // later slots keep fixed positions. Example: group 2's flag is always slot
                        // 20.
                        if (bit == 0)
                        {
                            valueOffset += 3;
                            probIndex += 3 * 6;
                        }
                        else
                        {
                            // Group k's flag goes in bit k of the header byte.
                            state.PrimaryBuffer[headerOffset] |= (byte)(1 << component);
                            for (j = 0; j < 2; j++)
                            {
                                state.PrimaryBuffer[valueOffset] = DecodeComponent(ref probIndex, false, midProbs);
                                valueOffset++;
                            }
                            // The third component is implied present when neither of the first two
                            // has its 0x80 presence bit set; its presence bit is then not read.
                            bool implied = ((state.PrimaryBuffer[valueOffset - 1] & (0x80U)) | (state.PrimaryBuffer[valueOffset - 2] & (0x80U))) == 0U;
                            state.PrimaryBuffer[valueOffset] = DecodeComponent(ref probIndex, implied, midProbs);
                            valueOffset++;
                        }
                    }
                }
                headerOffset += 10;
            }
        }

        /// <summary>
        /// Returns 0 for an absent component, or 0x80 | (magnitude + 1) with a 5-bit magnitude read
        /// least significant first, so present values run from 0x81 to 0xA0. probIndex advances by
        /// 6 whether or not bits were read.
        /// </summary>
        private byte DecodeComponent(ref int probIndex, bool implied, uint[] probs)
        {
            byte result = 0;
            int present = 1;
            if (!implied)
            {
                present = decoder.DecodeBit(probs[probIndex]);
                if (present != 0)
                {
                    midStats.Ones[probIndex] += 1L;
                }
                midStats.Totals[probIndex]++;
            }
            probIndex++;
            if (present == 0)
            {
                probIndex += 5;
                return result;
            }
            result |= 0x80;
            byte magnitude = 0;
            for (int i = 0; i < 5; i++)
            {
                int bit = decoder.DecodeBit(probs[probIndex]);
                if (bit != 0)
                {
                    magnitude |= (byte)(1 << i);
                    midStats.Ones[probIndex] += 1L;
                }
                midStats.Totals[probIndex]++;
                probIndex++;
            }
            result |= (byte)(magnitude + 1);
            return result;
        }

        /// <summary>
        /// Refreshes the adaptive LowProbs from data unless a saved low model is in use, in which
        /// case index is left unchanged.
        /// </summary>
        public void LoadLowProbs(byte[] data, ref int index)
        {
            if (!useSavedLowModel)
            {
                adaptiveModel.ReadLowProbs(data, ref index);
            }
        }

        /// <summary>
        /// Seeds decoder state from a side buffer. It reads the previous active row count, an
        /// element count N, an N-bit flag bitmap, and N 12-bit pair values packed two per three
        /// bytes. Without a saved mid model it then reads the adaptive MidProbs, FlagProbs and
        /// PairProbs. Any exception ends it silently, keeping whatever was already read.
        /// </summary>
        public void ReadHeader(byte[] data, ref int index)
        {
            try
            {
                previousActiveRows = System.BitConverter.ToUInt32(data, index);
                index += 4;
                uint numOfMTypesElements = System.BitConverter.ToUInt32(data, index);
                index += 4;

                // Checks room only for the bitmap and the packed pairs; e.g. N = 5 needs 1 + 8 = 9
                // bytes. With too little data it returns with previousActiveRows already set and
                // index past the two counts.
                long flagBytesNeeded = ((long)numOfMTypesElements + 7) / 8;
                long pairBytesNeeded = ((long)numOfMTypesElements * 3 + 1) / 2;
                if (flagBytesNeeded + pairBytesNeeded > (long)data.Length - index)
                {
                    return;
                }

                ulong divResult = numOfMTypesElements / 8;
                int isOdd;
                if ((numOfMTypesElements % 8) != 0)
                {
                    isOdd = 1;
                }
                else
                {
                    isOdd = 0;
                }
                int bitArrayLength = (int)((long)divResult + isOdd);

                byte[] mTypesBitArray = new byte[bitArrayLength];
                System.Buffer.BlockCopy(data, index, mTypesBitArray, 0, bitArrayLength);
                index += bitArrayLength;
                // BitArray takes bits least significant first within each byte, so bit k of byte
                // k/8 becomes element k. Setting Length drops the padding bits.
                System.Collections.BitArray actualBitArray = new System.Collections.BitArray(mTypesBitArray);
                actualBitArray.Length = (int)numOfMTypesElements;

                // Flags and pairs become arrays of N entries; DecodeRowHeaders and DecodeBlock
                // later resize them to the row count.
                previousFlags = new bool[numOfMTypesElements];
                actualBitArray.CopyTo(previousFlags, 0);

                previousPairs = new ushort[numOfMTypesElements];
                bool currentHalfByteBitIsEmpty = true;
                ushort tempMvElement = 0;


                // The first value of each pair is a whole byte plus the next byte's high nibble.
                // The second is that byte's low nibble plus the following byte. Example: bytes AB
                // CD EF give 0xABC and 0xDEF.
                for (int mvElIndex = 0; mvElIndex < previousFlags.Length; mvElIndex++)
                {
                    tempMvElement = 0;
                    if (currentHalfByteBitIsEmpty)
                    {
                        tempMvElement |= data[index++];
                        tempMvElement <<= 4;
                        tempMvElement |= (ushort)(data[index] >> 4);
                        currentHalfByteBitIsEmpty = false;
                    }
                    else
                    {
                        tempMvElement |= (ushort)(data[index++] & 0x0F);
                        tempMvElement <<= 8;
                        tempMvElement |= data[index++];
                        currentHalfByteBitIsEmpty = true;
                    }

                    previousPairs[mvElIndex] = tempMvElement;
                }

                // An odd count leaves index on a half-used byte, so it steps past it.
                if (!currentHalfByteBitIsEmpty)
                {
                    index++;
                }

                // The tables follow the pair values directly. With a saved mid model they are not
                // read, and index stops before them.
                if (!useSavedMidModel)
                {
                    adaptiveModel.ReadHighProbs(data, ref index);
                }

            }
            catch
            {
                return;
            }
        }
    }

    /// <summary>
    /// Encodes one block of rows at a time, mirroring BlockDecoder. Start buffers the block from
    /// context.Input and binds the range encoder to context.Output, LoadHistory hands that buffer
    /// to BlockReader along with state, and EncodeBlock codes headers, rows and a final flush. Its
    /// loaded model and saved-model flags are static and separate from the decoder's.
    /// </summary>
    internal class BlockEncoder
    {
        /// <summary>
        /// Data that fails to parse, including an empty array, drops the loaded model and returns
        /// false; the saved flags are not changed here.
        /// </summary>
        public static bool LoadModel(byte[] modelData)
        {
            if (loadedModel == null)
            {
                loadedModel = new ProbabilityModel();
            }

            bool success = loadedModel.Deserialize(modelData);

            if (!success)
            {
                loadedModel = null;
            }

            return success;
        }

        public static void SetSavedFlags(bool useSaved, bool secondary)
        {
            useSavedLowModel = useSaved;
            useSavedMidModel = useSaved;
        }

        private const int VersionFieldSize = 2;
        private static ProbabilityModel loadedModel = null;
        private static bool useSavedLowModel = false;
        private static bool useSavedMidModel = false;
        private RangeEncoder encoder = new RangeEncoder();
        private readonly BlockState state = new BlockState();
        private CodecContext context = null;
        private int rowCount = 0;
        private int rowSize = 0;
        private bool useDefaultModel = false;
        private bool[] previousFlags = new bool[0];
        private ushort[] previousPairs = new ushort[0];
        private static readonly ProbabilityModel defaultModel = new ProbabilityModel();
        private BitStatistics lowStats = null;
        private BitStatistics midStats = null;
        private BitStatistics pairStats = null;
        private ProbabilityModel adaptiveModel = new ProbabilityModel();
        private uint previousActiveRows = 0;
        private uint activeRows = 0;

        public BlockEncoder()
        {
        }

        /// <summary>
        /// Buffers rowCount * rowSize bytes of input in BufferStream, where zeros remain if the
        /// input runs short, and starts the range encoder. All three statistics objects are
        /// allocated regardless of row size, and useDefault applies only to the first EncodeBlock.
        /// </summary>
        public void Start(CodecContext codecContext, bool useDefault = false)
        {
            context = codecContext;
            useDefaultModel = useDefault;
            rowCount = context.RowCount;
            rowSize = context.RowSize;
            state.Allocate(rowSize, rowCount);
            context.BufferStream = new MemoryStream(rowCount * rowSize);
            context.BufferStream.SetLength(rowCount * rowSize);
            // GetBuffer exposes the stream's own array, sized by the constructor's capacity, so
            // the bytes land in the stream without moving its position.
            context.Input.ReadBytes(rowCount * rowSize).CopyTo(context.BufferStream.GetBuffer(), 0);
            encoder.Begin(context.Output);
            lowStats = new BitStatistics(8u);
            midStats = new BitStatistics(58u);
            pairStats = new BitStatistics(13u);
        }

        /// <summary>
        /// Must follow Start, which creates BufferStream; it rewinds the buffer so BlockReader sees
        /// the block from its first byte.
        /// </summary>
        public void LoadHistory()
        {
            context.BufferStream.Seek(0L, SeekOrigin.Begin);
            if (rowSize == 58)
            {
                BlockReader.ReadPlanes(state, new BinaryReader(context.BufferStream));
                return;
            }
            BlockReader.ReadSparsePlanes(state, new BinaryReader(context.BufferStream));
        }

        /// <summary>
        /// Codes the header section, then each row, then flushes, so each block ends on a byte
        /// boundary. EncodedLength is the running byte count since Start, not this block's length
        /// alone.
        /// </summary>
        public void EncodeBlock()
        {
            activeRows = 0;
            bool useSaved = false;
            bool isLuma = rowSize == 58;
            if (isLuma)
            {
                useSaved = useSavedLowModel;
                EncodeLowFlags();
            }
            else
            {
                useSaved = useSavedMidModel;
                EncodeRowHeaders();
                // Keeps the same per-row pair contexts as the decoder, resized after the headers.
                Array.Resize<ushort>(ref previousPairs, rowCount);
            }
            uint[,] pairProbs;
            if (useDefaultModel || (useSaved && loadedModel == null))
            {
                pairProbs = defaultModel.PairProbs;
            }
            else if (useSaved)
            {
                pairProbs = loadedModel.PairProbs;
            }
            else
            {
                pairProbs = adaptiveModel.PairProbs;
            }
            // Rows are read sequentially from the buffer, so it is rewound first.
            context.BufferStream.Seek(0L, SeekOrigin.Begin);
            for (int i = 0; i < rowCount; i++)
            {
                EncodeRow(i, pairProbs);
            }
            encoder.Flush();
            context.EncodedLength = encoder.GetByteCount();
            if (!useSaved && !useDefaultModel)
            {
                if (isLuma)
                {
                    adaptiveModel.UpdateLowStats(lowStats);
                }
                else
                {
                    adaptiveModel.UpdateMidStats(midStats, pairStats);
                }
                // UpdateLowStats and UpdateMidStats have already rebuilt the tables. Rebuilding
                // again from the same counts gives the same tables, so the decoder, which rebuilds
                // once, stays in step.
                adaptiveModel.RebuildProbs(isLuma);
            }
            if (!useDefaultModel)
            {
                previousActiveRows = activeRows;
            }
            useDefaultModel = false;
        }

        /// <summary>
        /// Reads one row from the shared buffer and codes the bits DecodeRow reads. A zero first
        /// word marks a blank row: 58-byte rows code a 0 at even odds, other sizes code nothing,
        /// and the rest of the row is skipped.
        /// </summary>
        private void EncodeRow(int row, uint[,] pairProbs)
        {
            bool isLuma = rowSize == 58;
            byte[] skipped = new byte[rowSize];
            BinaryReader reader = new BinaryReader(context.BufferStream);
            uint firstWord = reader.ReadUInt32();
            if (firstWord == 0)
            {
                if (isLuma)
                {
                    encoder.EncodeBit(0, RangeCoderBase.InitialProb);
                }
                reader.Read(skipped, 4, rowSize - 4);
                return;
            }
            activeRows += 1u;
            if (isLuma)
            {
                encoder.EncodeBit(1, RangeCoderBase.InitialProb);
            }
            int offset = isLuma ? 0 : 4;
            while (offset < rowSize)
            {
                if (state.IsBitClear(row, offset))
                {
                    // At offset 0 the word was already consumed as firstWord, so no read is
                    // needed.
                    if (offset != 0)
                    {
                        reader.ReadUInt32();
                    }
                    offset += 4;
                }
                else
                {
                    byte bitCount = state.GetSample(row, offset);
                    if (!isLuma && offset < rowSize - 2)
                    {
                        bitCount -= 1;
                    }
                    if (offset == rowSize - 2)
                    {
                        ushort pairBits = reader.ReadUInt16();
                        if (isLuma)
                        {
                            for (int j = 0; j < bitCount; j++)
                            {
                                // Bits the decoder infers from a cleared slot at 4*(j+2) are not
                                // coded; the rest are coded at even odds.
                                if (j >= 9 || !state.IsBitClear(row, 4 * (j + 2)))
                                {
                                    encoder.EncodeBit(pairBits >> j & 1, RangeCoderBase.InitialProb);
                                }
                            }
                        }
                        else
                        {
                            for (int k = 0; k < bitCount; k++)
                            {
                                // Uses the same context and statistics rule as DecodeRow: a change
                                // from the row's previous pair bit is counted as a one.
                                if (k >= 9 || k >= 9 || !state.IsBitClear(row, 4 * (k + 1)))
                                {
                                    int previousBit = previousPairs[row] >> k & 1;
                                    int bit = pairBits >> k & 1;
                                    if (previousBit != bit)
                                    {
                                        pairStats.Ones[k] += 1L;
                                    }
                                    pairStats.Totals[k] += 1L;
                                    if (previousBit != 0)
                                    {
                                        encoder.EncodeBit(bit, pairProbs[1, k]);
                                    }
                                    else
                                    {
                                        encoder.EncodeBit(bit, pairProbs[0, k]);
                                    }
                                }
                            }
                            if (!useDefaultModel)
                            {
                                previousPairs[row] = pairBits;
                            }
                        }
                    }
                    else
                    {
                        // Codes bitCount low bits, least significant first. For non-58 rows
                        // bitCount was reduced by one, so the value's top bit is not coded and
                        // must be the 1 the decoder adds back.
                        uint value = ((offset == 0) ? firstWord : reader.ReadUInt32());
                        for (int l = 0; l < bitCount; l++)
                        {
                            encoder.EncodeBit((int)((value >> l) & 1u), RangeCoderBase.InitialProb);
                        }
                    }
                    offset += 4;
                }
            }
        }

        /// <summary>
        /// Codes each flag byte of PrimaryBuffer in the layout DecodeFlagBytes reads. A half's
        /// third bit is not coded when its two middle bits are 0 and decodes as 1, so the input
        /// must have it set in that case to round-trip. Bits of an absent half are not coded and
        /// decode as 0.
        /// </summary>
        public void EncodeLowFlags()
        {
            uint[] probs = null;
            if (useSavedLowModel || useDefaultModel)
            {
                if (loadedModel != null)
                {
                    probs = loadedModel.LowProbs;
                }
                else
                {
                    probs = defaultModel.LowProbs;
                }
            }
            else
            {
                probs = adaptiveModel.LowProbs;
            }
            byte[] flagBytes = state.PrimaryBuffer;
            foreach (byte flags in flagBytes)
            {
                int lowPresent = (int)(flags & 1);
                encoder.EncodeBit(lowPresent, probs[0]);
                lowStats.Totals[0] += 1L;
                if (lowPresent != 0)
                {
                    lowStats.Ones[0] += 1L;
                    int lowFirst = (int)(flags >> 1 & 1);
                    encoder.EncodeBit(lowFirst, probs[1]);
                    lowStats.Totals[1] += 1L;
                    if (lowFirst == 1)
                    {
                        lowStats.Ones[1] += 1L;
                    }
                    int lowSecond = (int)(flags >> 2 & 1);
                    encoder.EncodeBit(lowSecond, probs[2]);
                    lowStats.Totals[2] += 1L;
                    if (lowSecond == 1)
                    {
                        lowStats.Ones[2] += 1L;
                    }
                    if (lowFirst != 0 || lowSecond != 0)
                    {
                        int lowThird = (int)(flags >> 3 & 1);
                        encoder.EncodeBit(lowThird, probs[3]);
                        lowStats.Totals[3] += 1L;
                        if (lowThird == 1)
                        {
                            lowStats.Ones[3] += 1L;
                        }
                    }
                }
                int highPresent = (int)(flags >> 4 & 1);
                encoder.EncodeBit(highPresent, probs[4]);
                lowStats.Totals[4] += 1L;
                if (highPresent != 0)
                {
                    lowStats.Ones[4] += 1L;
                    int highFirst = (int)(flags >> 5 & 1);
                    encoder.EncodeBit(highFirst, probs[5]);
                    lowStats.Totals[5] += 1L;
                    if (highFirst == 1)
                    {
                        lowStats.Ones[5] += 1L;
                    }
                    int highSecond = (int)(flags >> 6 & 1);
                    encoder.EncodeBit(highSecond, probs[6]);
                    lowStats.Totals[6] += 1L;
                    if (highSecond == 1)
                    {
                        lowStats.Ones[6] += 1L;
                    }
                    if (highFirst != 0 || highSecond != 0)
                    {
                        int highThird = (int)(flags >> 7 & 1);
                        encoder.EncodeBit(highThird, probs[7]);
                        lowStats.Totals[7] += 1L;
                        if (highThird == 1)
                        {
                            lowStats.Ones[7] += 1L;
                        }
                    }
                }
            }
            EncodeSkipBytes();
        }

        /// <summary>
        /// Codes the low 6 bits of each PackedRowBytes entry. The decoder reads ceil(Mode / 4)
        /// entries, so the array length must match that count.
        /// </summary>
        private void EncodeSkipBytes()
        {
            byte[] skipBytes = state.PackedRowBytes;
            foreach (byte skip in skipBytes)
            {
                for (int j = 0; j < 6; j++)
                {
                    int bit = (int)(skip >> j & 1);
                    encoder.EncodeBit(bit, RangeCoderBase.InitialProb);
                }
            }
        }

        /// <summary>
        /// Codes each 10-byte header in PrimaryBuffer with the slot layout DecodeRowHeaders uses,
        /// updating the same statistics and previous-flag contexts.
        /// </summary>
        public void EncodeRowHeaders()
        {
            uint[] flagProbs = null;
            uint[] midProbs = null;
            // Tables are chosen the same way as in the decoder.
            if (useDefaultModel || (useSavedMidModel && loadedModel == null))
            {
                flagProbs = defaultModel.FlagProbs;
                if (loadedModel == null)
                {
                    midProbs = defaultModel.MidProbs;
                }
                else
                {
                    midProbs = loadedModel.MidProbs;
                }
            }
            else if (useSavedMidModel)
            {
                flagProbs = loadedModel.FlagProbs;
                midProbs = loadedModel.MidProbs;
            }
            else
            {
                flagProbs = adaptiveModel.FlagProbs;
                midProbs = adaptiveModel.MidProbs;
            }
            // Applies the same MidProbs clamp as the decoder, to the adaptive tables only, so both
            // sides code with identical probabilities.
            if (!useDefaultModel && !useSavedMidModel)
            {
                for (int j = 0; j < midProbs.Length; j++)
                {
                    if (previousActiveRows > 2)
                    {
                        midProbs[j] = Math.Min(Math.Max(midProbs[j], ((uint)1 << 31) / previousActiveRows), ((uint)1 << 31) - ((uint)1 << 31) / previousActiveRows);
                    }
                    else
                    {
                        midProbs[j] = RangeCoderBase.InitialProb;
                    }
                }
            }
            byte[] headers = state.PrimaryBuffer;
            int headerOffset = 0;
            System.Array.Resize<bool>(ref previousFlags, state.RowCount);
            for (int i = 0; i < state.RowCount; i++)
            {
                int probIndex = 0;
                int bit = (int)(headers[headerOffset] & 1);
                if (previousFlags[i])
                {
                    encoder.EncodeBit(bit, flagProbs[1]);
                }
                else
                {
                    encoder.EncodeBit(bit, flagProbs[0]);
                }
                if (bit != 0)
                {
                    midStats.Ones[probIndex] += 1L;
                }
                if (previousFlags[i] != (bit != 0))
                {
                    pairStats.Ones[12]++;
                }
                pairStats.Totals[12] += 1L;
                if (!useDefaultModel)
                {
                    previousFlags[i] = (bit != 0);
                }
                midStats.Totals[probIndex] += 1L;
                probIndex++;
                if (bit != 0)
                {
                    int valueOffset = headerOffset + 1;
                    for (int k = 1; k < 4; k++)
                    {
                        // The masked flag is 2, 4 or 8 when set; EncodeBit treats any positive
                        // symbol as a 1.
                        bit = (int)(headers[headerOffset] & (1 << k));
                        encoder.EncodeBit(bit, midProbs[probIndex]);
                        if (bit != 0)
                        {
                            midStats.Ones[probIndex] += 1L;
                        }
                        midStats.Totals[probIndex] += 1L;
                        probIndex++;
                        if (bit == 0)
                        {
                            valueOffset += 3;
                            probIndex += 6 * 3;
                        }
                        else
                        {
                            // The third component is implied when the first two are absent. A
                            // group flagged present must then hold a present third component,
                            // because its presence bit is not coded and the decoder assumes it.
                            bool allAbsent = true;
                            for (int j = 0; j < 3; j++)
                            {
                                allAbsent &= EncodeComponent(headers[valueOffset], ref probIndex, (j == 2 & allAbsent) ? true : false, midProbs);
                                valueOffset++;
                            }
                        }
                    }
                }
                headerOffset++;
                // Moves on to the next 10-byte header.
                headerOffset += 9;
            }
        }

        /// <summary>
        /// Codes a presence bit unless implied, then, if present, the low 6 bits minus 1 as a 5-bit
        /// magnitude, least significant first. Returns true when the component is absent. Present
        /// values need low bits in 1..32 to round-trip; e.g. 0xA0 codes magnitude 31. probIndex
        /// advances by 6 in every case.
        /// </summary>
        private bool EncodeComponent(byte value, ref int probIndex, bool implied, uint[] probs)
        {
            int present = (int)(value & 128);
            if (!implied)
            {
                encoder.EncodeBit(present, probs[probIndex]);
                if (present != 0)
                {
                    midStats.Ones[probIndex] += 1L;
                }
                midStats.Totals[probIndex]++;
            }
            probIndex++;
            if (present == 0)
            {
                probIndex += 5;
                return true;
            }
            byte magnitude = (byte)(value & 63);
            magnitude--;
            for (int i = 0; i < 5; i++)
            {
                int bit = (int)(magnitude >> i & 1);
                encoder.EncodeBit(bit, probs[probIndex]);
                if (bit != 0)
                {
                    midStats.Ones[probIndex] += 1L;
                }
                midStats.Totals[probIndex]++;
                probIndex++;
            }
            return false;
        }
    }

    /// <summary>
    /// Holds the per-block settings and streams shared between a BlockEncoder or BlockDecoder and
    /// its caller; the encoder writes EncodedLength after each block.
    /// </summary>
    internal class CodecContext
    {
        public BinaryReader Input = null;
        public BinaryWriter Output = null;
        public MemoryStream BufferStream = null;
        public int RowSize = 0;
        public int RowCount = 0;
        public int EncodedLength = 0;
        public int SpareCount = 0;

        public CodecContext()
        {
            EncodedLength = 0;
        }
    }
}
