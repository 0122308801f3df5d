/*
 * Turns an array of structs into one compressed byte block, and holds per-object transform deltas
 * that are applied to a decode batch. Pack marshals each struct into one contiguous buffer and
 * hands it to PackBytes. PackBytes makes two passes over the same bytes: a HuffmanEncoder pass,
 * then a RowSorter pass that uses the encoder's symbols. Its result is the row count followed by
 * the length-prefixed outputs of both passes. TransformDelta keeps lazily created value and
 * snapshot arrays for position, rotation and scale. UpdateDecoder folds a snapshot into its value
 * and queues that value only when the component counts as changed.
 */
using System;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;

namespace Codec
{
    class BufferPacker
    {
        /// <summary>
        /// Each element goes through a temporary unmanaged block of Marshal.SizeOf(T) bytes and
        /// lands in buf at offset s * i. For example, three elements of a 12-byte struct fill a
        /// 36-byte buffer, one element after another. An empty array yields an empty buffer, and
        /// PackBytes then gets arrayLen 0.
        /// </summary>
        public static byte[] Pack<T>(T[] values) where T : struct
        {
            int s = System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));
            byte[] buf = new byte[s * values.Length];

            for (int i = 0; i < values.Length; ++i)
            {
                // The block is allocated and freed once per element. StructureToPtr gets false
                // because the fresh block holds no earlier structure to release.
                IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(s);
                System.Runtime.InteropServices.Marshal.StructureToPtr(values[i], ptr, false);
                System.Runtime.InteropServices.Marshal.Copy(ptr, buf, s * i, s);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
            }

            return PackBytes(buf, s, values.Length);
        }

        /// <summary>
        /// data is read as arrayLen rows of sizeOfStruct bytes. The encoder must finish
        /// BuildSymbols and Encode before the sorter is created, because RowSorter.Initialize
        /// consumes the encoder's symbols.
        /// </summary>
        public static byte[] PackBytes(byte[] data, int sizeOfStruct, int arrayLen)
        {
            HuffmanEncoder encoder = new HuffmanEncoder();
            encoder.Begin(data, sizeOfStruct, arrayLen);
            for (int i = 0; i < sizeOfStruct; ++i)
            {
                encoder.CountRow(i);
            }
            encoder.BuildSymbols();
            encoder.Encode();

            RowSorter sorter = new RowSorter();
            sorter.Initialize(encoder.GetSymbols(), sizeOfStruct, arrayLen, data);
            for (int i = 0; i < arrayLen; ++i)
            {
                sorter.MapRow(i);
            }
            sorter.SortRows();
            sorter.BuildEncoding();

            // The layout is a 4-byte row count, a 4-byte length plus the encoder bytes, and a
            // 4-byte length plus the sorter bytes. For example, 10 encoder bytes and 6 sorter
            // bytes give 4 + 14 + 10 = 28 bytes.
            byte[] ret = new byte[
                4 +
                4 + encoder.EncodedBytes.Length +
                4 + sorter.Encoded.Count];

            // Array len
            int pos = 0;
            // Each header field is 4 bytes wide, so pos moves by 4 after every WriteData call.
            // ret.Length is passed as the bound of the target buffer.
            ksFixedDataWriter.WriteData(ret, ret.Length, pos, arrayLen);
            pos += 4;

            // Diffs
            ksFixedDataWriter.WriteData(ret, ret.Length, pos, encoder.EncodedBytes.Length);
            pos += 4;
            Array.Copy(encoder.EncodedBytes, 0, ret, pos, encoder.EncodedBytes.Length);
            pos += encoder.EncodedBytes.Length;

            // Modes
            ksFixedDataWriter.WriteData(ret, ret.Length, pos, sorter.Encoded.Count);
            pos += 4;

            // The sorter's output is copied byte by byte as it is enumerated, filling the buffer
            // exactly to ret.Length.
            foreach (byte b in sorter.Encoded)
            {
                ret[pos] = b;
                ++pos;
            }

            return ret;
        }
    }

    /// <summary>
    /// Position and scale hold three ints and rotation holds four. Each getter creates a zeroed
    /// array on first read, so a property read never returns null.
    /// </summary>
    class TransformDelta : DecoderStateSnapshot
    {
        private int[] position;
        public int[] Position
        {
            get { if (position == null) position = new int[3]; return position; }
            set { position = value; }
        }
        private int[] rotation;
        public int[] Rotation
        {
            get { if (rotation == null) rotation = new int[4]; return rotation; }
            set { rotation = value; }
        }
        private int[] scale;
        public int[] Scale
        {
            get { if (scale == null) scale = new int[3]; return scale; }
            set { scale = value; }
        }
        private int[] positionSnapshot;
        public int[] PositionSnapshot
        {
            get { if (positionSnapshot == null) positionSnapshot = new int[3]; return positionSnapshot; }
            set { positionSnapshot = value; }
        }
        private int[] rotationSnapshot;
        public int[] RotationSnapshot
        {
            // A newly created rotation snapshot copies Rotation[3]. Until something else is set,
            // the fourth entries therefore match and cannot by themselves trigger
            // HasRotationChange.
            get { if (rotationSnapshot == null) { rotationSnapshot = new int[4]; rotationSnapshot[3] = Rotation[3]; } return rotationSnapshot; }
            set { rotationSnapshot = value; }
        }
        private int[] scaleSnapshot;
        public int[] ScaleSnapshot
        {
            get { if (scaleSnapshot == null) scaleSnapshot = new int[3]; return scaleSnapshot; }
            set { scaleSnapshot = value; }
        }

        private bool dirty;
        public bool IsDirty
        {
            get { return dirty; }
            set { dirty = value; }
        }

        /// <summary>
        /// This reads the backing fields rather than the properties, because reading a property
        /// would create the array and make this true.
        /// </summary>
        public bool HasSnapshots { get { return positionSnapshot != null || rotationSnapshot != null || scaleSnapshot != null; } }

        private float positionAmount;
        public float PositionAmount
        {
            get { return positionAmount; }
            set { positionAmount = value; }
        }
        private float rotationAmount;
        public float RotationAmount
        {
            get { return rotationAmount; }
            set { rotationAmount = value; }
        }
        private float scaleAmount;
        public float ScaleAmount
        {
            get { return scaleAmount; }
            set { scaleAmount = value; }
        }

        /// <summary>
        /// A component counts as changed only when its amount is nonzero and the first three
        /// snapshot entries are not all zero. Rotation also counts as changed when the fourth
        /// entries differ. With a nonzero amount, these checks read the snapshot property, which
        /// creates the array and so makes HasSnapshots true.
        /// </summary>
        public bool HasPositionChange { get { return PositionAmount != 0 && !IsZero(PositionSnapshot); } }
        public bool HasRotationChange { get { return RotationAmount != 0 && (!IsZero(RotationSnapshot) || !(Rotation[3] == RotationSnapshot[3])); } }
        public bool HasScaleChange { get { return ScaleAmount != 0 && !IsZero(ScaleSnapshot); } }

        /// <summary>
        /// Only indices 0 to 2 are checked. The fourth rotation entry is compared separately in
        /// HasRotationChange.
        /// </summary>
        private bool IsZero(int[] v)
        {
            for (int i = 0; i < 3; ++i)
                if (v[i] != 0)
                    return false;
            return true;
        }

        /// <summary>
        /// Returns true if at least one component was queued. Each changed value array is combined
        /// with its snapshot in place, then that same array is queued along with IsDirty.
        /// </summary>
        public override bool UpdateDecoder(SyncBatch batch, SyncObject syncOb)
        {
            bool res = false;
            if (HasPositionChange)
            {
                res = true;
                VectorMath.AddInto(Position, PositionSnapshot);
                batch.QueuePendingTransform(syncOb, SyncBatch.SyncComponent.Position, Position, IsDirty);
            }
            if (HasRotationChange)
            {
                res = true;
                VectorMath.AddInto(Rotation, RotationSnapshot);
                // This runs after AddInto, so the fourth rotation entry always ends up equal to
                // the snapshot's entry.
                Rotation[3] = RotationSnapshot[3];
                batch.QueuePendingTransform(syncOb, SyncBatch.SyncComponent.Rotation, Rotation, IsDirty);
            }
            if (HasScaleChange)
            {
                res = true;
                VectorMath.AddInto(Scale, ScaleSnapshot);
                batch.QueuePendingTransform(syncOb, SyncBatch.SyncComponent.Scale, Scale, IsDirty);
            }
            return res;
        }
    }
}
