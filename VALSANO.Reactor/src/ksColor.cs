/*
 * Stores an RGBA colour as four floats whose bytes match a Unity Color, so converting either way
 * reinterprets memory. Colours add, subtract and scale component-wise, which the client's colour
 * smoothing space relies on.
 */
using UnityEngine;
using System;
using System.Runtime.InteropServices;

namespace VALSANO.Reactor
{
	[StructLayout(LayoutKind.Explicit)]
	public struct ksColor
	{
		[FieldOffset(0x0)]
		float m_r;
		[FieldOffset(0x4)]
		float m_g;
		[FieldOffset(0x8)]
		float m_b;
		[FieldOffset(0xC)]
		float m_a;

		// When in a UnityEngine environment we need to be able to implicitly cast to the actual Color struct
		[FieldOffset(0x0)]
		Color m_unityColor;

		static public ksColor Zero { get { return new ksColor(0f, 0f, 0f, 0f); } }

		public ksColor(float r, float g, float b, float a = 1f) : this() { m_r = r; m_g = g; m_b = b; m_a = a; }

		// Value/Array
		static public implicit operator float[] (ksColor value) { return new float[] { value.R, value.G, value.B, value.A }; }
		static public implicit operator ksColor(float[] value)
		{
			ksColor c = new ksColor();
			int len = (value == null ? 0 : Math.Min(value.Length, 4));
			for (int i = 0; i < len; ++i) { c[i] = value[i]; }
			return c;
		}

		public float R { get { return m_r; } set { m_r = value; } }
		public float G { get { return m_g; } set { m_g = value; } }
		public float B { get { return m_b; } set { m_b = value; } }
		public float A { get { return m_a; } set { m_a = value; } }

		public float this[int index]
		{
			get
			{
				switch (index)
				{
					case 0: return m_r;
					case 1: return m_g;
					case 2: return m_b;
					case 3: return m_a;
					default: throw new IndexOutOfRangeException("ksColor index " + index + " out of range.");
				}
			}
			set
			{
				switch (index)
				{
					case 0: m_r = value; break;
					case 1: m_g = value; break;
					case 2: m_b = value; break;
					case 3: m_a = value; break;
					default: throw new IndexOutOfRangeException("ksColor index " + index + " out of range.");
				}
			}
		}

		public override string ToString()
		{
			return "(" + m_r.ToString() + ", " + m_g.ToString() + ", " + m_b.ToString() + ", " + m_a.ToString() + ")";
		}

		static public ksColor Lerp(ksColor from, ksColor to, float t)
		{
			return from + (to - from) * t;
		}

		static public ksColor MoveTowards(ksColor start, ksColor target, float delta)
		{
			ksColor difference = target - start;
			float distance = (float)Math.Sqrt(difference.R * difference.R + difference.G * difference.G + difference.B * difference.B + difference.A * difference.A);
			if (delta >= distance)
				return target;
			return start + difference * (delta / distance);
		}

		public static ksColor operator +(ksColor lhs, ksColor rhs) { return new ksColor(lhs.R + rhs.R, lhs.G + rhs.G, lhs.B + rhs.B, lhs.A + rhs.A); }
		public static ksColor operator -(ksColor lhs, ksColor rhs) { return new ksColor(lhs.R - rhs.R, lhs.G - rhs.G, lhs.B - rhs.B, lhs.A - rhs.A); }
		public static ksColor operator *(ksColor lhs, float scale) { return new ksColor(lhs.R * scale, lhs.G * scale, lhs.B * scale, lhs.A * scale); }

		public static bool operator ==(ksColor lhs, ksColor rhs) { return lhs.R == rhs.R && lhs.G == rhs.G && lhs.B == rhs.B && lhs.A == rhs.A; }
		public static bool operator !=(ksColor lhs, ksColor rhs) { return !(lhs == rhs); }

		public override bool Equals(object obj)
		{
			return obj is ksColor && this == (ksColor)obj;
		}

		public override int GetHashCode()
		{
			return (((((m_r.GetHashCode() * 7) + m_g.GetHashCode()) * 7) + m_b.GetHashCode()) * 7) + m_a.GetHashCode();
		}

		// Unity Compatibility
		public static implicit operator Color(ksColor value) { return value.m_unityColor; }
		public static implicit operator ksColor(Color value)
		{
			ksColor color = new ksColor();
			color.m_unityColor = value;
			return color;
		}
	}
}
