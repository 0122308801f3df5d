/*
 * Stores a two-component float vector whose x and y share the same eight bytes as a Unity
 * Vector2, so converting either way reinterprets memory instead of copying fields. Shaped after
 * ksVector3; angles in the plane are signed and measured counter-clockwise from the X axis.
 */
using UnityEngine;
using System;
using System.Runtime.InteropServices;

namespace VALSANO.Reactor
{
	[StructLayout(LayoutKind.Explicit)]
	public struct ksVector2
	{
		[FieldOffset(0x0)]
		float m_x;
		[FieldOffset(0x4)]
		float m_y;

		// When in a UnityEngine environment we need to be able to implicitly cast to the actual Vector2 struct
		[FieldOffset(0x0)]
		Vector2 m_unityVector;

		static public ksVector2 One { get { return new ksVector2(1.0f, 1.0f); } }
		static public ksVector2 Zero { get { return new ksVector2(0.0f, 0.0f); } }

		public ksVector2(float x, float y) : this() { m_x = x; m_y = y; }

		// Value/Array
		static public implicit operator float[] (ksVector2 value) { return new float[] { value.X, value.Y }; }
		static public implicit operator ksVector2(float[] value)
		{
			ksVector2 v = new ksVector2();
			int len = (value == null ? 0 : Math.Min(value.Length, 2));
			for (int i = 0; i < len; ++i) { v[i] = value[i]; }
			return v;
		}

		// Accessors
		public float X { get { return m_x; } set { m_x = value; } }
		public float Y { get { return m_y; } set { m_y = value; } }

		public float this[int index]
		{
			get
			{
				switch (index)
				{
					case 0: return m_x;
					case 1: return m_y;
					default: throw new IndexOutOfRangeException("ksVector2 index " + index + " out of range.");
				}
			}
			set
			{
				switch (index)
				{
					case 0: m_x = value; break;
					case 1: m_y = value; break;
					default: throw new IndexOutOfRangeException("ksVector2 index " + index + " out of range.");
				}
			}
		}

		public float Magnitude()
		{
			return (float)Math.Sqrt(MagnitudeSquared());
		}

		public float MagnitudeSquared()
		{
			return X * X + Y * Y;
		}

		public ksVector2 Normalized()
		{
			ksVector2 v = this;
			v.Normalize();
			return v;
		}

		public bool Normalize()
		{
			float magnitude = Magnitude();
			if (magnitude == 0f)
				return false;
			X /= magnitude;
			Y /= magnitude;
			return true;
		}

		/// <summary>Angle of the vector in radians, counter-clockwise from the X axis.</summary>
		public float ToRadians()
		{
			return (float)Math.Atan2(m_y, m_x);
		}

		public float ToDegrees()
		{
			return ToRadians() * (180.0f / (float)Math.PI);
		}

		public override string ToString()
		{
			return "(" + m_x.ToString() + ", " + m_y.ToString() + ")";
		}

		static public ksVector2 FromRadians(float radians, float length = 1f)
		{
			return new ksVector2((float)Math.Cos(radians) * length, (float)Math.Sin(radians) * length);
		}

		static public float DeltaDegrees(ksVector2 from, ksVector2 to)
		{
			return DeltaRadians(from, to) * (180.0f / (float)Math.PI);
		}

		/// <summary>Signed angle in radians that turns from onto to; 0 when either is zero length.</summary>
		static public float DeltaRadians(ksVector2 from, ksVector2 to)
		{
			if (from == Zero || to == Zero)
				return 0.0f;
			return (float)Math.Atan2(from.X * to.Y - from.Y * to.X, Dot(from, to));
		}

		static public float Dot(ksVector2 lhs, ksVector2 rhs)
		{
			return lhs.X * rhs.X + lhs.Y * rhs.Y;
		}

		static public ksVector2 Project(ksVector2 vector, ksVector2 target)
		{
			if (target == ksVector2.Zero)
				return ksVector2.Zero;
			return target * ksVector2.Dot(vector, target) / ksVector2.Dot(target, target);
		}

		static public ksVector2 Rotate(ksVector2 vector, float degrees)
		{
			return RotateRadians(vector, degrees * (float)(Math.PI / 180.0f));
		}

		static public ksVector2 RotateRadians(ksVector2 vector, float radians)
		{
			float cos = (float)Math.Cos(radians);
			float sin = (float)Math.Sin(radians);
			return new ksVector2(vector.X * cos - vector.Y * sin, vector.X * sin + vector.Y * cos);
		}

		static public ksVector2 Lerp(ksVector2 from, ksVector2 to, float t)
		{
			return new ksVector2((1f - t) * from.X + t * to.X, (1f - t) * from.Y + t * to.Y);
		}

		/// <summary>
		/// Turns from towards to by the fraction t of the signed angle between them. The length
		/// stays that of from, or is lerped when lerpMagnitude is set.
		/// </summary>
		static public ksVector2 Slerp(ksVector2 from, ksVector2 to, float t, bool lerpMagnitude = false)
		{
			float angle = DeltaRadians(from, to);
			if (angle == 0.0f)
			{
				if (lerpMagnitude == false)
					return from;
				return Lerp(from, to, t);
			}
			float magnitude = lerpMagnitude ? (1.0f - t) * from.Magnitude() + t * to.Magnitude() : from.Magnitude();
			return RotateRadians(from.Normalized(), angle * t) * magnitude;
		}

		static public ksVector2 MoveTowards(ksVector2 start, ksVector2 target, float delta)
		{
			float distance = (start - target).Magnitude();
			if (delta > distance)
				return target;
			return start + (target - start).Normalized() * delta;
		}

		static public ksVector2 Scale(ksVector2 a, ksVector2 b)
		{
			return new ksVector2(a.X * b.X, a.Y * b.Y);
		}

		// Operators
		public static ksVector2 operator -(ksVector2 lhs, ksVector2 rhs) { return new ksVector2(lhs.X - rhs.X, lhs.Y - rhs.Y); }
		public static ksVector2 operator -(ksVector2 v) { return new ksVector2(-v.X, -v.Y); }
		public static ksVector2 operator *(ksVector2 vector, float scale) { return new ksVector2(vector.X * scale, vector.Y * scale); }
		public static ksVector2 operator *(float scale, ksVector2 vector) { return new ksVector2(vector.X * scale, vector.Y * scale); }
		public static ksVector2 operator /(ksVector2 vector, float scale) { return new ksVector2(vector.X / scale, vector.Y / scale); }
		public static ksVector2 operator /(float number, ksVector2 vector) { return new ksVector2(number / vector.X, number / vector.Y); }
		public static ksVector2 operator +(ksVector2 lhs, ksVector2 rhs) { return new ksVector2(lhs.X + rhs.X, lhs.Y + rhs.Y); }

		public static bool operator ==(ksVector2 lhs, ksVector2 rhs) { return lhs.X == rhs.X && lhs.Y == rhs.Y; }
		public static bool operator !=(ksVector2 lhs, ksVector2 rhs) { return !(lhs == rhs); }

		public override bool Equals(object obj)
		{
			return obj is ksVector2 && this == (ksVector2)obj;
		}

		public override int GetHashCode()
		{
			return (m_x.GetHashCode() * 7) + m_y.GetHashCode();
		}

		// Unity Compatibility
		public static implicit operator Vector2(ksVector2 value) { return value.m_unityVector; }
		public static implicit operator ksVector2(Vector2 value)
		{
			ksVector2 vector = new ksVector2();
			vector.m_unityVector = value;
			return vector;
		}
	}
}
