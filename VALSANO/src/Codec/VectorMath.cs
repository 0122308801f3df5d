/*
 * Turns integer components decoded from packets into ksVector3 and ksQuaternion values. Components
 * are read either as fixed-point numbers scaled by a factor or as 32-bit patterns reinterpreted as
 * floats. A quaternion arrives as three components plus the index of a fourth, which is rebuilt
 * from the rule that a unit quaternion's squares sum to 1.
 */
namespace Codec
{
	using System;

	using VALSANO.Reactor;

	using UnityEngine;

	internal class VectorMath
	{
		private const int ComponentX = 0;

		private const int ComponentY = 1;

		private const int ComponentZ = 2;

		private const int ComponentW = 3;

		internal static ksVector3 ToVector3Scaled(int[] values, float scale)
		{
			return new ksVector3
			{
				X = (float)values[0] * scale,
				Y = (float)values[1] * scale,
				Z = (float)values[2] * scale
			};
		}

		internal static ksQuaternion DecodeQuaternion(int[] values, int precision)
		{
			ksQuaternion result = default(ksQuaternion);
			DecodeQuaternionInto(values, out result, precision);
			return result;
		}

		/// <summary>
		/// values[3] is the index, 0 to 3, of the component left out, and the other three fill the
		/// remaining slots in order. With index 1, values[0] goes to slot 0, values[1] to slot 2
		/// and values[2] to slot 3. A nonzero precision divides each value, so 500 with precision
		/// 1000 becomes 0.5; precision 0 means the values are float bit patterns.
		/// </summary>
		internal static void DecodeQuaternionInto(int[] values, out ksQuaternion quat, int precision)
		{
			quat = default(ksQuaternion);
			float sumOfSquares = 0f;
			if (precision != 0)
			{
				for (int i = 0; i < 3; i++)
				{
					float component = (float)((double)values[i] / (double)precision);
					int slot = i;
					int skip = ((values[3] <= i) ? 1 : 0);
					quat[slot + skip] = component;
					sumOfSquares += component * component;
				}
			}
			else
			{
				for (int j = 0; j < 3; j++)
				{
					int slot = j;
					int skip = ((values[3] <= j) ? 1 : 0);
					int index = slot + skip;
					quat[index] = BitConverter.ToSingle(BitConverter.GetBytes(values[j]), 0);
					sumOfSquares += quat[index] * quat[index];
				}
			}
			// The missing component is sqrt(1 - sum of squares), so it is never negative; it is 0
			// when the sum exceeds 1. Normalize then restores unit length.
			quat[values[3]] = ((sumOfSquares > 1f) ? 0f : ((float)Math.Sqrt(1f - sumOfSquares)));
			quat.Normalize();
		}

		/// <summary>
		/// Copies the magnitudes and negates each one whose flag is set; a zero magnitude is left
		/// as is.
		/// </summary>
		internal static void ApplySigns(uint x, uint y, uint z, bool negateX, bool negateY, bool negateZ, int[] result)
		{
			result[0] = (int)x;
			result[1] = (int)y;
			result[2] = (int)z;
			if (negateX && x != 0)
			{
				result[0] = -result[0];
			}
			if (negateY && y != 0)
			{
				result[1] = -result[1];
			}
			if (negateZ && z != 0)
			{
				result[2] = -result[2];
			}
		}

		/// <summary>
		/// Reinterprets each 32-bit pattern as a float without any numeric conversion.
		/// </summary>
		internal static ksVector3 ToVector3Bits(uint x, uint y, uint z)
		{
			return new ksVector3
			{
				X = BitConverter.ToSingle(BitConverter.GetBytes(x), 0),
				Y = BitConverter.ToSingle(BitConverter.GetBytes(y), 0),
				Z = BitConverter.ToSingle(BitConverter.GetBytes(z), 0)
			};
		}

		internal static ksVector3 ToVector3(int[] values)
		{
			ksVector3 result = default(ksVector3);
			// A null array yields the zero vector.
			if (values != null)
			{
				result.X = BitConverter.ToSingle(BitConverter.GetBytes(values[0]), 0);
				result.Y = BitConverter.ToSingle(BitConverter.GetBytes(values[1]), 0);
				result.Z = BitConverter.ToSingle(BitConverter.GetBytes(values[2]), 0);
			}
			return result;
		}

		internal static void BitsToInts(uint x, uint y, uint z, int[] result)
		{
			result[0] = BitConverter.ToInt32(BitConverter.GetBytes(x), 0);
			result[1] = BitConverter.ToInt32(BitConverter.GetBytes(y), 0);
			result[2] = BitConverter.ToInt32(BitConverter.GetBytes(z), 0);
		}

		/// <summary>
		/// Offsets are added as integers before the single scale, so 10 plus 5 with scale 0.01
		/// gives 0.15.
		/// </summary>
		internal static ksVector3 ScaledSum(int[] values, int[] offsets, float scale)
		{
			return new ksVector3
			{
				X = (float)(values[0] + offsets[0]),
				Y = (float)(values[1] + offsets[1]),
				Z = (float)(values[2] + offsets[2])
			} * scale;
		}

		/// <summary>
		/// Adds element by element in place over the length of values, so offsets needs at least as
		/// many entries.
		/// </summary>
		internal static void AddInto(int[] values, int[] offsets)
		{
			for (int i = 0; i < values.Length; i++)
			{
				values[i] += offsets[i];
			}
		}
	}
}
