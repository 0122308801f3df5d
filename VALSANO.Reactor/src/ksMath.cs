/*
 * Single-precision wrappers over System.Math, and interpolation between two values by a named
 * curve (used for the falloff of explosive forces).
 */
using System;

namespace VALSANO.Reactor
{
	public static class ksMath
	{
		public enum Interpolation
		{
			/// <summary>Stays at the start value.</summary>
			Constant,
			/// <summary>Moves in a straight line from the start to the end value.</summary>
			LINEAR
		}

		public static float Abs(float value) { return Math.Abs(value); }
		public static float Sqrt(float value) { return (float)Math.Sqrt(value); }
		public static float Cos(float radians) { return (float)Math.Cos(radians); }
		public static float Acos(float value) { return (float)Math.Acos(value); }

		public const float RadToDeg = (float)(180.0 / Math.PI);
		public const float DegToRad = (float)(Math.PI / 180.0);

		/// <summary>The value at t (0 to 1) between from and to along the given curve.</summary>
		public static float Interpolate(float from, float to, float t, Interpolation interpolation)
		{
			switch (interpolation)
			{
				case Interpolation.LINEAR: return from + (to - from) * t;
				default: return from;
			}
		}
	}
}
