/*
 * Stores a three-component float vector whose x, y and z share the same twelve bytes as a Unity
 * Vector3, so converting either way reinterprets memory instead of copying fields. Instance
 * methods measure, normalize, clamp and patch the vector, either in place or on a returned copy.
 * Static helpers build on Dot, Normalize and DeltaRadians: Slerp uses the angle from DeltaRadians,
 * and RotateTowardsRadians turns a step angle into a Slerp fraction. Equality between ksVector3
 * values is exact per component, and the mixed operators route through the implicit Vector3
 * conversions.
 */
using UnityEngine;
using System;
using System.Runtime.InteropServices;

namespace VALSANO.Reactor
{
	[StructLayout(LayoutKind.Explicit)]
	public struct ksVector3
	{
		/// <summary>
		/// x, y and z sit at offsets 0, 4 and 8, which matches the x, y, z float order of Unity's
		/// Vector3, so the overlay at offset 0 reads the same three values.
		/// </summary>
		[FieldOffset(0x0)]
		float m_x;
		[FieldOffset(0x4)]
		float m_y;
		[FieldOffset(0x8)]
		float m_z;

		// When in a UnityEngine environment we need to be able to implicitly cast to the actual Vector3 struct
		[FieldOffset(0x0)]
		Vector3 m_unityVector;

		/// <summary>
		/// Shared direction constants. Backwards, Down and Left are not stored; they are built by
		/// negating these on every read.
		/// </summary>
		static private ksVector3 m_one = new ksVector3(1.0f, 1.0f, 1.0f);
		static private ksVector3 m_zero = new ksVector3(0.0f, 0.0f, 0.0f);
		static private ksVector3 m_forward = new ksVector3(0.0f, 0.0f, 1.0f);
		static private ksVector3 m_up = new ksVector3(0.0f, 1.0f, 0.0f);
		static public ksVector3 m_right = new ksVector3(1.0f, 0.0f, 0.0f);

		static public ksVector3 One { get { return m_one; } }
		static public ksVector3 Zero { get { return m_zero; } }
		static public ksVector3 Forward { get { return m_forward; } }
		static public ksVector3 Up { get { return m_up; } }
		static public ksVector3 Right { get { return m_right; } }
		static public ksVector3 Backwards { get { return -m_forward; } }
		static public ksVector3 Down { get { return -m_up; } }
		static public ksVector3 Left { get { return -m_right; } }

		/// <summary>
		/// Chaining to this() zeroes every field, including the overlaid m_unityVector that the
		/// constructors never assign. In this two-argument form it also leaves z at 0.
		/// </summary>
		public ksVector3(float x, float y) : this() { m_x = x; m_y = y; }
		public ksVector3(float x, float y, float z) : this() { m_x = x; m_y = y; m_z = z; }

		// Value/Array
		static public implicit operator float[] (ksVector3 value) { return new float[] { value.X, value.Y, value.Z }; }
		/// <summary>
		/// Copies at most the first three entries. A null array gives the zero vector and a short
		/// one leaves the rest at zero, so {1, 2} becomes (1, 2, 0) and {1, 2, 3, 4} drops the 4.
		/// </summary>
		static public implicit operator ksVector3(float[] value)
		{
			ksVector3 v = new ksVector3();
			int len = (value == null ? 0 : Math.Min(value.Length, 3));
			for (int i = 0; i < len; ++i) { v[i] = value[i]; }
			return v;
		}

		// Accessors
		public float X { get { return m_x; } set { m_x = value; } }
		public float Y { get { return m_y; } set { m_y = value; } }
		public float Z { get { return m_z; } set { m_z = value; } }
		public ksVector2 XY { get { return new ksVector2(m_x, m_y); } set { m_x = value.X; m_y = value.Y; } }
		public ksVector2 XZ { get { return new ksVector2(m_x, m_z); } set { m_x = value.X; m_z = value.Y; } }
		public ksVector2 YZ { get { return new ksVector2(m_y, m_z); } set { m_y = value.X; m_z = value.Y; } }

		/// <summary>
		/// Maps 0, 1 and 2 to x, y and z for the float[] conversion and other callers; any other
		/// index throws on both get and set.
		/// </summary>
		public float this[int index]
		{
			get
			{
				switch (index)
				{
					case 0: return m_x;
					case 1: return m_y;
					case 2: return m_z;
					default: throw new IndexOutOfRangeException("ksVector3 index " + index + " out of range.");
				}
			}
			set
			{
				switch (index)
				{
					case 0: m_x = value; break;
					case 1: m_y = value; break;
					case 2: m_z = value; break;
					default: throw new IndexOutOfRangeException("ksVector3 index " + index + " out of range.");
				}
			}
		}

		public float Magnitude()
		{
			return (float)Math.Sqrt(MagnitudeSquared());
		}

		public float MagnitudeSquared()
		{
			return X * X + Y * Y + Z * Z;
		}

		/// <summary>
		/// Normalizes a copy so the caller's vector is unchanged. A zero vector comes back as zero
		/// because Normalize refuses it.
		/// </summary>
		public ksVector3 Normalized()
		{
			ksVector3 v = new ksVector3(X, Y, Z);
			v.Normalize();
			return v;
		}

		/// <summary>
		/// Scales to unit length in place; only an exact (0, 0, 0) returns false and is left
		/// untouched. Dividing first by the largest absolute component keeps the squares from
		/// overflowing or underflowing for huge or tiny inputs. For (3, 4, 0) the first pass gives
		/// (0.75, 1, 0), whose length is 1.25, and the second gives (0.6, 0.8, 0).
		/// </summary>
		public bool Normalize()
		{
			if (this == ksVector3.Zero)
				return false;
			float maxComponent = (float)Math.Abs(X);
			float yAbs = (float)Math.Abs(Y);
			float zAbs = (float)Math.Abs(Z);
			if (yAbs > maxComponent)
				maxComponent = yAbs;
			if (zAbs > maxComponent)
				maxComponent = zAbs;
			X /= maxComponent;
			Y /= maxComponent;
			Z /= maxComponent;
			float num = (float)Math.Sqrt((X * X + Y * Y + Z * Z));
			X /= num;
			Y /= num;
			Z /= num;
			return true;
		}

		/// <summary>
		/// Returns a copy rescaled to maxMagnitude when it is longer, otherwise this vector itself;
		/// (6, 8, 0) with a max of 5 gives (3, 4, 0).
		/// </summary>
		public ksVector3 Clamped(float maxMagnitude)
		{
			if (this.Magnitude() > maxMagnitude)
				return this.Normalized() * maxMagnitude;
			return this;
		}

		/// <summary>
		/// In-place form of Clamped: it normalizes and then replaces this with the scaled result.
		/// </summary>
		public void Clamp(float maxMagnitude)
		{
			if (this.Magnitude() > maxMagnitude)
			{
				this.Normalize();
				this = this * maxMagnitude;
			}
		}

		public ksVector3 Abs()
		{
			return new ksVector3(Math.Abs(X), Math.Abs(Y), Math.Abs(Z));
		}

		/// <summary>
		/// With absolute set, the component magnitudes are compared, so (-5, 2, 1) gives 5 instead
		/// of 2.
		/// </summary>
		public float MaxValue(bool absolute = false)
		{
			if (absolute)
			{
				return Math.Max(Math.Max(Math.Abs(X), Math.Abs(Y)), Math.Abs(Z));
			}
			else
			{
				return Math.Max(Math.Max(X, Y), Z);
			}
		}

		/// <summary>
		/// For (-5, 2, 1) this gives -5 signed and 1 with absolute set.
		/// </summary>
		public float MinValue(bool absolute = false)
		{
			if (absolute)
			{
				return Math.Min(Math.Min(Math.Abs(X), Math.Abs(Y)), Math.Abs(Z));
			}
			else
			{
				return Math.Min(Math.Min(X, Y), Z);
			}
		}

		/// <summary>
		/// Overwrites each NaN component with value and reports whether any was replaced;
		/// infinities are kept.
		/// </summary>
		public bool ReplaceNaNs(float value = 0f)
		{
			bool result = false;

			if (float.IsNaN(X))
			{
				result = true;
				X = value;
			}
			if (float.IsNaN(Y))
			{
				result = true;
				Y = value;
			}
			if (float.IsNaN(Z))
			{
				result = true;
				Z = value;
			}

			return result;
		}

		/// <summary>
		/// Each component uses the current culture's default float formatting.
		/// </summary>
		public override string ToString()
		{
			return "(" + m_x.ToString() + ", " + m_y.ToString() + ", " + m_z.ToString() + ")";
		}
		public string ToString(string format)
		{
			return "(" + m_x.ToString(format) + ", " + m_y.ToString(format) + ", " + m_z.ToString(format) + ")";
		}
		public string ToString(IFormatProvider provider)
		{
			return "(" + m_x.ToString(provider) + ", " + m_y.ToString(provider) + ", " + m_z.ToString(provider) + ")";
		}

		static public float DeltaDegrees(ksVector3 from, ksVector3 to)
		{
			return (float)(DeltaRadians(from, to) * (180.0f / (float)Math.PI));
		}

		/// <summary>
		/// The vectors arrive by value, so normalizing them here leaves the caller's copies alone.
		/// For unit vectors the chord |a - b| equals 2 sin(angle / 2), so the angle is 2 asin(|a -
		/// b| / 2). For (1, 0, 0) and (0, 1, 0) the chord is about 1.414, asin(0.707) is pi / 4,
		/// and the result is pi / 2.
		/// </summary>
		static public float DeltaRadians(ksVector3 from, ksVector3 to)
		{
			if (from.Normalize() == false || to.Normalize() == false)
			{
				// One of the vectors is zero length
				return 0.0f;
			}

			// For obtuse angles the chord to -from is used and subtracted from pi, keeping the
			// asin argument well below 1.
			if (ksVector3.Dot(from, to) < 0.0f)
			{
				return (float)Math.PI - 2.0f * (float)Math.Asin(((float)(-from - to).Magnitude()) / 2.0f);
			}

			return 2.0f * (float)Math.Asin(((float)(from - to).Magnitude()) / 2.0f);
		}

		static public float Dot(ksVector3 lhs, ksVector3 rhs)
		{
			return lhs.X * rhs.X + lhs.Y * rhs.Y + lhs.Z * rhs.Z;
		}

		static public ksVector3 Cross(ksVector3 lhs, ksVector3 rhs)
		{
			return new ksVector3(lhs.Y * rhs.Z - lhs.Z * rhs.Y, lhs.Z * rhs.X - lhs.X * rhs.Z, lhs.X * rhs.Y - lhs.Y * rhs.X);
		}

		static public ksVector3 Max(ksVector3 lhs, ksVector3 rhs)
		{
			return new ksVector3((float)Math.Max(lhs.X, rhs.X), (float)Math.Max(lhs.Y, rhs.Y), (float)Math.Max(lhs.Z, rhs.Z));
		}

		static public ksVector3 Min(ksVector3 lhs, ksVector3 rhs)
		{
			return new ksVector3((float)Math.Min(lhs.X, rhs.X), (float)Math.Min(lhs.Y, rhs.Y), (float)Math.Min(lhs.Z, rhs.Z));
		}

		/// <summary>
		/// Tangent becomes normal x (normal x tangent), which equals the negated part of tangent
		/// perpendicular to normal. With normal (0, 1, 0) and tangent (1, 1, 0) the result is (-1,
		/// 0, 0). If tangent is parallel to normal the cross products are zero and Normalize leaves
		/// the tangent at zero.
		/// </summary>
		static public void OrthoNormalize(ref ksVector3 normal, ref ksVector3 tangent)
		{
			normal.Normalize();
			ksVector3 binormal = ksVector3.Cross(normal, tangent);
			tangent = ksVector3.Cross(normal, binormal);
			tangent.Normalize();
		}

		/// <summary>
		/// Dividing by Dot(target, target) means target need not be unit length. For vector (2, 3,
		/// 0) and target (0, 2, 0) this is (0, 2, 0) * 6 / 4 = (0, 3, 0). A zero target returns
		/// zero instead of dividing by zero.
		/// </summary>
		static public ksVector3 Project(ksVector3 vector, ksVector3 target)
		{
			if (target == ksVector3.Zero)
				return ksVector3.Zero;
			return target * ksVector3.Dot(vector, target) / ksVector3.Dot(target, target);
		}

		/// <summary>
		/// Computes direction - 2 (normal . direction) normal, which mirrors correctly only for a
		/// unit normal; (1, -1, 0) off (0, 1, 0) gives (1, 1, 0).
		/// </summary>
		static public ksVector3 Reflect(ksVector3 direction, ksVector3 normal)
		{
			float d = -2f * ksVector3.Dot(normal, direction);
			return new ksVector3(d * normal.X + direction.X, d * normal.Y + direction.Y, d * normal.Z + direction.Z);
		}

		/// <summary>
		/// t is not clamped, so values outside 0 to 1 extrapolate past either end.
		/// </summary>
		static public ksVector3 Lerp(ksVector3 from, ksVector3 to, float t)
		{
			return new ksVector3((1f - t) * from.X + t * to.X, (1f - t) * from.Y + t * to.Y, (1f - t) * from.Z + t * to.Z);
		}

		/// <summary>
		/// Interpolates the direction on the unit sphere using the standard sine weights. The
		/// length stays that of from unless lerpMagnitude blends the two lengths. A zero angle,
		/// which DeltaRadians also reports when either input is zero length, falls back to from or
		/// to a plain Lerp.
		/// </summary>
		static public ksVector3 Slerp(ksVector3 from, ksVector3 to, float t, bool lerpMagnitude = false)
		{
			ksVector3 fromNorm = from.Normalized();
			ksVector3 toNorm = to.Normalized();

			float angle = ksVector3.DeltaRadians(fromNorm, toNorm);
			if (angle == 0.0f)
			{
				if (lerpMagnitude == false)
					return from;
				return ksVector3.Lerp(from, to, t);
			}

			ksVector3 newDirection = ((float)(Math.Sin((1.0f - t) * angle) / Math.Sin(angle)) * fromNorm) + ((float)(Math.Sin(t * angle) / Math.Sin(angle)) * toNorm);
			float newMagnitude = lerpMagnitude ? (1.0f - t) * from.Magnitude() + t * to.Magnitude() : from.Magnitude();
			return newDirection * newMagnitude;
		}

		/// <summary>
		/// Steps delta units along the straight line and snaps to target once delta exceeds the
		/// remaining distance. For start (0, 0, 0), target (10, 0, 0) and delta 3 the result is (3,
		/// 0, 0).
		/// </summary>
		static public ksVector3 MoveTowards(ksVector3 start, ksVector3 target, float delta)
		{
			float distance = (start - target).Magnitude();
			if (delta > distance)
				return new ksVector3(target.X, target.Y, target.Z);
			return start + (target - start).Normalized() * delta;
		}

		static public ksVector3 RotateTowards(ksVector3 vector, ksVector3 direction, float deltaDegrees)
		{
			return RotateTowardsRadians(vector, direction, deltaDegrees * (float)(Math.PI / 180.0f));
		}

		/// <summary>
		/// Converts the step into a Slerp fraction of the current angle. A quarter-turn apart with
		/// a 45-degree step gives 0.5. Fractions of 1 or more return direction outright, and
		/// negative fractions are held at -1, where Slerp extrapolates away from direction. A zero
		/// angle makes the fraction infinite, so a positive step returns direction.
		/// </summary>
		static public ksVector3 RotateTowardsRadians(ksVector3 vector, ksVector3 direction, float deltaRadians)
		{
			ksVector3 newVector;
			if (deltaRadians == 0.0f)
			{
				newVector = vector;
			}
			else
			{
				float angle = ksVector3.DeltaRadians(vector, direction);
				float slerpAmount = deltaRadians / angle;
				if (slerpAmount >= 0.0f)
				{
					if (slerpAmount >= 1.0f)
					{
						newVector = direction;
					}
					else
					{
						newVector = ksVector3.Slerp(vector, direction, slerpAmount);
					}
				}
				else if (slerpAmount <= -1.0f)
				{
					newVector = ksVector3.Slerp(vector, direction, -1.0f);
				}
				else
				{
					newVector = ksVector3.Slerp(vector, direction, slerpAmount);
				}
			}

			return newVector;
		}

		static public ksVector3 Scale(ksVector3 a, ksVector3 b)
		{
			return new ksVector3(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
		}

		// Operators
		public static ksVector3 operator -(ksVector3 lhs, ksVector3 rhs) { return new ksVector3(lhs.X - rhs.X, lhs.Y - rhs.Y, lhs.Z - rhs.Z); }
		public static ksVector3 operator -(ksVector3 v) { return new ksVector3(-v.X, -v.Y, -v.Z); }
		public static ksVector3 operator *(ksVector3 vector, float scale) { return new ksVector3(vector.X * scale, vector.Y * scale, vector.Z * scale); }
		public static ksVector3 operator *(float scale, ksVector3 vector) { return new ksVector3(vector.X * scale, vector.Y * scale, vector.Z * scale); }
		public static ksVector3 operator /(ksVector3 vector, float scale) { return new ksVector3(vector.X / scale, vector.Y / scale, vector.Z / scale); }
		/// <summary>
		/// Divides number by each component, so 1 / (2, 4, 8) gives (0.5, 0.25, 0.125).
		/// </summary>
		public static ksVector3 operator /(float number, ksVector3 vector) { return new ksVector3(number / vector.X, number / vector.Y, number / vector.Z); }
		public static ksVector3 operator +(ksVector3 lhs, ksVector3 rhs) { return new ksVector3(lhs.X + rhs.X, lhs.Y + rhs.Y, lhs.Z + rhs.Z); }

		/// <summary>
		/// Compares components exactly with no tolerance.
		/// </summary>
		public static bool operator ==(ksVector3 lhs, ksVector3 rhs)
		{
			return (lhs.X == rhs.X && lhs.Y == rhs.Y && lhs.Z == rhs.Z);
		}
		public static bool operator !=(ksVector3 lhs, ksVector3 rhs)
		{
			return !(lhs == rhs);
		}

		// Equality
		public override bool Equals(object obj)
		{
			if (!(obj is ksVector3))
				return false;
			return (this == (ksVector3)obj);
		}

		public bool Equals(ksVector3 other)
		{
			return (this == other);
		}

		/// <summary>
		/// Mixes the three component hashes with a multiplier of 7.
		/// </summary>
		public override int GetHashCode()
		{
			return (((m_x.GetHashCode() * 7) + m_y.GetHashCode()) * 7) + m_z.GetHashCode();
		}

		// Unity Compatibility
		public static implicit operator Vector3(ksVector3 value)
		{
			return value.m_unityVector;
		}
		public static implicit operator ksVector3(Vector3 value)
		{
			ksVector3 vector = new ksVector3();
			vector.m_unityVector = value;
			return vector;
		}

		public static ksVector3 operator +(ksVector3 lhs, Vector3 rhs) { return lhs + (ksVector3)rhs; }
		public static Vector3 operator +(Vector3 rhs, ksVector3 lhs) { return (Vector3)(lhs + rhs); }
		public static ksVector3 operator -(ksVector3 lhs, Vector3 rhs) { return lhs - (ksVector3)rhs; }
		/// <summary>
		/// Converts rhs to a Vector3 and uses Unity's subtraction, so the result is a Vector3.
		/// </summary>
		public static Vector3 operator -(Vector3 lhs, ksVector3 rhs) { return lhs - (Vector3)rhs; }

		public static bool operator ==(ksVector3 lhs, Vector3 rhs) { return lhs == (ksVector3)rhs; }
		/// <summary>
		/// Uses Unity's own Vector3 equality, which Unity implements with a small tolerance, so the
		/// result can differ from the exact ksVector3 overload.
		/// </summary>
		public static bool operator ==(Vector3 lhs, ksVector3 rhs) { return lhs == (Vector3)rhs; }
		public static bool operator !=(ksVector3 lhs, Vector3 rhs) { return lhs != (ksVector3)rhs; }
		public static bool operator !=(Vector3 lhs, ksVector3 rhs) { return !(lhs == rhs); }
	}
}
