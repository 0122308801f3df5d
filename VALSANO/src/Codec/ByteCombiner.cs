/*
 * Rebuilds byte rows from two sources read in step. XorBytes combines two streams byte by byte
 * with XOR. RecombineFloats treats each previous 4-byte value as an IEEE-754 single, applies a
 * 7-byte delta record to its fields and writes the reassembled value.
 */
using System.IO;

namespace Codec
{
	internal class ByteCombiner //BitChanger
	{
        public static void XorBytes(BinaryReader first, BinaryReader second, BinaryWriter output,
            int count)
        {
            for (int i = 0; i < count; i++)
            {
                output.Write((byte)(first.ReadByte() ^ second.ReadByte()));
            }
        }

        public static void RecombineFloats(BinaryReader deltas, BinaryReader previous, BinaryWriter output,
            int byteCount)
        {
            int floatCount = byteCount / 4;
            for (int i = 0; i < floatCount; i++)
            {
                // Example: previous 1.0f is 0x3F800000, so mantissa 0, exponent 127, sign 0; a
                // delta of mantissa 0x400000, exponent 0, sign 0 gives 0x3FC00000, which is 1.5f.
                int bits = previous.ReadInt32();
                int mantissa = bits & 0x7FFFFF;
                short exponent = (short)((bits & 0x7F800000) >> 23);
                int sign = bits >> 31;
                int newMantissa = deltas.ReadInt32() + mantissa;
                int newExponent = deltas.ReadInt16() + exponent;
                int newSign = deltas.ReadByte() ^ sign;
                output.Write((newSign << 31) | (newExponent << 23) | newMantissa);
            }
        }
	}
}
