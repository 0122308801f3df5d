/*
 * Reads two fixed-layout record formats from a bit stream into lists of structs. Each reader first
 * gets a raw payload and record count from FixedLengthDecompressor.ReadLegacyPayload, passing the
 * marshaled size of its record type. It then walks the bytes with BitConverter, advancing one
 * offset field by field in a fixed order. LegacyEntryReader also reads an encoded uint before the
 * payload and reinterprets its bits as a float. Both classes carry the Obsolete attribute.
 */
using System;
using System.Collections.Generic;
using VALSANO.Reactor;

namespace Codec
{
    [Obsolete("Deprecated 2018-01-31")]
    class LegacyEntryReader
    {
        internal static void ReadLegacyEntries(ksBitIStream dpd, out List<EntityTransformUpdate> dpe, out float dpf)
        {
            // The uint's four bytes are reinterpreted as a float, not converted numerically.
            // GetBytes and ToSingle use the same byte order, so 0x3F800000 yields 1.0f, not
            // 1065353216.
            uint i = dpd.ReadEncodedUInt();
            dpf = BitConverter.ToSingle(BitConverter.GetBytes(i), 0);

            int count = 0;
            byte[] bytes = new byte[0];
            // Both out values are always assigned by the callee, so the empty array and zero count
            // here are only initial placeholders.
            FixedLengthDecompressor<TransformBase>.ReadLegacyPayload(dpd, System.Runtime.InteropServices.Marshal.SizeOf(typeof(EntityTransformUpdate)), out bytes, out count);
            dpe = ParseLegacyEntries(bytes, count);
        }

        /// <summary>
        /// Each record is read as 11 uints, 2 floats and a ushort, 4 * 11 + 4 * 2 + 2 = 54 bytes,
        /// packed back to back. binary must hold count * 54 bytes or BitConverter throws. A count
        /// of 0 returns an empty list.
        /// </summary>
        internal static List<EntityTransformUpdate> ParseLegacyEntries(byte[] binary, int count)
        {
            List<EntityTransformUpdate> query = new List<EntityTransformUpdate>(count);
            int pos = 0;
            for (int i = 0; i < count; ++i)
            {
                EntityTransformUpdate rcd;
                rcd = new EntityTransformUpdate();

                rcd.EntityId = BitConverter.ToUInt32(binary, pos);
                pos += sizeof(uint);
                rcd.EntityType = BitConverter.ToUInt32(binary, pos);
                pos += sizeof(uint);
                // In this layout the scale fields come before position and rotation, right after
                // id and type.
                rcd.ScaleX = BitConverter.ToUInt32(binary, pos);
                pos += sizeof(uint);
                rcd.ScaleY = BitConverter.ToUInt32(binary, pos);
                pos += sizeof(uint);
                rcd.ScaleZ = BitConverter.ToUInt32(binary, pos);
                pos += sizeof(uint);
                rcd.PosX = BitConverter.ToUInt32(binary, pos);
                pos += sizeof(uint);
                rcd.PosY = BitConverter.ToUInt32(binary, pos);
                pos += sizeof(uint);
                rcd.PosZ = BitConverter.ToUInt32(binary, pos);
                pos += sizeof(uint);
                rcd.RotX = BitConverter.ToUInt32(binary, pos);
                pos += sizeof(uint);
                rcd.RotY = BitConverter.ToUInt32(binary, pos);
                pos += sizeof(uint);
                rcd.RotZ = BitConverter.ToUInt32(binary, pos);
                pos += sizeof(uint);
                rcd.PositionPrecision = BitConverter.ToSingle(binary, pos);
                pos += sizeof(float);
                rcd.RotationPrecision = BitConverter.ToSingle(binary, pos);
                pos += sizeof(float);
                rcd.DirtyBits = BitConverter.ToUInt16(binary, pos);
                pos += sizeof(UInt16);

                query.Add(rcd);
            }
            return query;
        }
    }

    [Obsolete("Deprecated 2018-01-31")]
    class LegacyRecordReader
    {
        /// <summary>
        /// Follows the same flow as ReadLegacyEntries but without a leading float. The stride
        /// passed is the marshaled size of SlotUpdate.
        /// </summary>
        internal static void ReadLegacyRecords(ksBitIStream bgv, out List<SlotUpdate> bgw)
        {
            int count = 0;
            byte[] bytes = new byte[0];
            FixedLengthDecompressor<TransformBase>.ReadLegacyPayload(bgv, System.Runtime.InteropServices.Marshal.SizeOf(typeof(SlotUpdate)), out bytes, out count);
            bgw = ParseLegacyRecords(bytes, count);
        }

        /// <summary>
        /// Each record is 10 uints and a ushort, 4 * 10 + 2 = 42 bytes, with no gap between
        /// records. The Third group is read before First and Second.
        /// </summary>
        internal static List<SlotUpdate> ParseLegacyRecords(byte[] binary, int count)
        {
            List<SlotUpdate> query = new List<SlotUpdate>(count);
            int pos = 0;
            for (int i = 0; i < count; ++i)
            {
                SlotUpdate rcd;
                rcd = new SlotUpdate();

                rcd.ObjectId = BitConverter.ToUInt32(binary, pos);
                pos += sizeof(uint);
                rcd.ThirdX = BitConverter.ToUInt32(binary, pos);
                pos += sizeof(uint);
                rcd.ThirdY = BitConverter.ToUInt32(binary, pos);
                pos += sizeof(uint);
                rcd.ThirdZ = BitConverter.ToUInt32(binary, pos);
                pos += sizeof(uint);
                rcd.FirstX = BitConverter.ToUInt32(binary, pos);
                pos += sizeof(uint);
                rcd.FirstY = BitConverter.ToUInt32(binary, pos);
                pos += sizeof(uint);
                rcd.FirstZ = BitConverter.ToUInt32(binary, pos);
                pos += sizeof(uint);
                rcd.SecondX = BitConverter.ToUInt32(binary, pos);
                pos += sizeof(uint);
                rcd.SecondY = BitConverter.ToUInt32(binary, pos);
                pos += sizeof(uint);
                rcd.SecondZ = BitConverter.ToUInt32(binary, pos);
                pos += sizeof(uint);
                rcd.DirtyMask = BitConverter.ToUInt16(binary, pos);
                pos += sizeof(UInt16);
                query.Add(rcd);
            }
            return query;
        }
    }
}
