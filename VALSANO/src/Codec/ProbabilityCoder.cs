/*
 * Runs rows of values through the RangeDecoder one bit at a time, with one probability context per
 * bit position. Both methods write the decoded values and add one to a context's error count
 * whenever the decoded bit differs from the input bit. The context index starts at 0 on each call
 * and never resets within it.
 */
using System.IO;

namespace Codec
{
	internal class ProbabilityCoder //BitChanger2
	{
        /// <summary>
        /// Bits go least significant first, eight contexts per byte, so count bytes use count * 8
        /// contexts. When the input bit is 1, the complementary probability HalfRange - p is passed
        /// instead.
        /// </summary>
        public static void EncodeBitRows(RangeDecoder decoder, uint[] probabilities, int[] errors, BinaryReader input, BinaryWriter output, int count)
        {
            int context = 0;
            for (int i = 0; i < count; i++)
            {
                byte value = input.ReadByte();
                int decoded = 0;
                int bit = 0;
                for (int shift = 0; shift < 8; shift++)
                {
                    bit = (value >> shift) & 1;
                    int result = decoder.DecodeBit((bit == 0 ? probabilities[context] : (RangeCoderBase.HalfRange - probabilities[context])));
                    if (result != bit) errors[context]++;
                    if (result != 0) decoded |= (1 << shift);
                    context++;
                }
                output.Write((byte)decoded);
            }
        }

        /// <summary>
        /// Treats the input as 7-byte records: a 4-byte signed value coded as sign plus 24
        /// magnitude bits, a 2-byte signed value coded as sign plus 9 magnitude bits, and one flag
        /// byte. Each record uses 36 consecutive contexts. count is in bytes: the two extra steps
        /// of i plus the loop's own step move it 7 per record, so count 14 codes two records and 72
        /// contexts.
        /// </summary>
        public static void EncodeIntRows(RangeDecoder decoder, uint[] probabilities, int[] errors, BinaryReader input, BinaryWriter output, int count)
        {
            int context = 0;
            for (int i = 0; i < count; i++)
            {
                int decoded = 0;
                int expected = 0;
                int mantissa = 0;
                int rawMantissa = input.ReadInt32();
                if (rawMantissa < 0)
                {
                    expected = 1;
                    rawMantissa = -rawMantissa;
                }
                int mantissaNegative = decoder.DecodeBitWith(expected, probabilities[context]);
                errors[context++] += (mantissaNegative ^ expected);
                // Only bits 0 to 23 of the magnitude are coded, so a magnitude must fit in 24 bits
                // to come back unchanged.
                for (int shift = 0; shift < 24; shift++)
                {
                    expected = (rawMantissa >> shift) & 1;
                    decoded = decoder.DecodeBitWith(expected, probabilities[context]);
                    if (decoded != 0)
                    {
                        mantissa |= (1 << shift);
                    }
                    errors[context++] += decoded ^ expected;
                }
                if (mantissaNegative != 0)
                {
                    mantissa = -mantissa;
                }
                output.Write(mantissa);
                i += 4;
                int exponent = 0;
                int rawExponent = input.ReadInt16();
                if (rawExponent < 0)
                {
                    expected = 1;
                    rawExponent = -rawExponent;
                }
                int exponentNegative = decoder.DecodeBitWith(expected, probabilities[context]);
                errors[context++] += (exponentNegative ^ expected);
                for (int shift = 0; shift < 9; shift++)
                {
                    expected = (rawExponent >> shift) & 1;
                    decoded = decoder.DecodeBitWith(expected, probabilities[context]);
                    if (decoded != 0)
                    {
                        exponent |= (1 << shift);
                    }
                    errors[context++] += decoded ^ expected;
                }
                if (exponentNegative != 0)
                {
                    exponent = -exponent;
                }
                output.Write((short)exponent);
                i += 2;
                int flag = input.ReadByte();
                int decodedFlag = decoder.DecodeBitWith(flag, probabilities[context]);
                errors[context++] += flag ^ decodedFlag;
                output.Write((byte)decodedFlag);
            }
        }
	}
}
