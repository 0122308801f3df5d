/*
 * Supplies ISpace implementations that define, for each value type, how to take a delta between
 * two values, apply and combine deltas, measure them, interpolate, and step toward a target. In
 * the plain vector spaces Subtract(lhs, rhs) yields the delta that Add(rhs, delta) applies to
 * reach lhs, and the angular spaces pass their arguments in the same rhs-then-lhs order. OneSpace,
 * TwoSpace, ThreeSpace and ColorSpace are linear, and RangeSpace wraps floats into a range.
 * CircleSpace, SphereSpace and RotationSpace use angular deltas; the first two weight length
 * changes so that angle and length share one distance measure.
 */
using System;

namespace VALSANO.Reactor.Client
{
    internal class OneSpace : ISpace<float, float>
    {
        public float Zero { get { return 0; } }
        public float Add(float lhs, float rhs) { return lhs + rhs; }
        public float Subtract(float lhs, float rhs) { return lhs - rhs; }
        public float Multiply(float lhs, float rhs) { return lhs * rhs; }
        public float AddDeltas(float lhs, float rhs) { return lhs + rhs; }
        public float Magnitude(float delta) { return Math.Abs(delta); }
        public float CompareDeltas(float lhs, float rhs) { return Math.Abs(lhs - rhs); }
        public float Interpolate(float from, float to, float t) { return from + ((to - from) * t); }
        /// <summary>
        /// Steps by at most distance toward the target. Start 0, target 5, distance 2 gives 2,
        /// while target -1 gives -1 because that gap is within reach.
        /// </summary>
        public float MoveTowards(float start, float target, float distance)
        {
            var delta = target - start;
            if (Math.Abs(delta) <= distance) return target;

            var sign = (delta > 0) ? 1 : -1;
            return start + (distance * sign);
        }
        public bool AreEqual(float a, float b) { return a == b; }
        public bool IsZero(float delta) { return delta == 0; }
    }

    internal class TwoSpace : ISpace<ksVector2, ksVector2>
    {
        public ksVector2 Zero { get { return ksVector2.Zero; } }
        public ksVector2 Add(ksVector2 lhs, ksVector2 rhs) { return lhs + rhs; }
        public ksVector2 Subtract(ksVector2 lhs, ksVector2 rhs) { return lhs - rhs; }
        public ksVector2 Multiply(ksVector2 lhs, float rhs) { return lhs * rhs; }
        public ksVector2 AddDeltas(ksVector2 lhs, ksVector2 rhs) { return lhs + rhs; }
        public float Magnitude(ksVector2 delta) { return delta.Magnitude(); }
        public float CompareDeltas(ksVector2 lhs, ksVector2 rhs) { return (lhs - rhs).Magnitude(); }
        /// <summary>
        /// Interpolation here is linear, while CircleSpace slerps the same vector type.
        /// </summary>
        public ksVector2 Interpolate(ksVector2 from, ksVector2 to, float t) { return ksVector2.Lerp(from, to, t); }
        public ksVector2 MoveTowards(ksVector2 start, ksVector2 target, float distance)
        {
            return ksVector2.MoveTowards(start, target, distance);
        }
        public bool AreEqual(ksVector2 a, ksVector2 b) { return a == b; }
        public bool IsZero(ksVector2 delta) { return delta == ksVector2.Zero; }
    }

    internal class ThreeSpace : ISpace<ksVector3, ksVector3>
    {
        public ksVector3 Zero { get { return ksVector3.Zero; } }
        public ksVector3 Add(ksVector3 lhs, ksVector3 rhs) { return lhs + rhs; }
        public ksVector3 Subtract(ksVector3 lhs, ksVector3 rhs) { return lhs - rhs; }
        public ksVector3 Multiply(ksVector3 lhs, float rhs) { return lhs * rhs; }
        public ksVector3 AddDeltas(ksVector3 lhs, ksVector3 rhs) { return lhs + rhs; }
        public float Magnitude(ksVector3 delta) { return delta.Magnitude(); }
        public float CompareDeltas(ksVector3 lhs, ksVector3 rhs) { return (lhs - rhs).Magnitude(); }
        /// <summary>
        /// Linear as in TwoSpace, while SphereSpace slerps the same vector type.
        /// </summary>
        public ksVector3 Interpolate(ksVector3 from, ksVector3 to, float t) { return ksVector3.Lerp(from, to, t); }
        public ksVector3 MoveTowards(ksVector3 start, ksVector3 target, float distance)
        {
            return ksVector3.MoveTowards(start, target, distance);
        }
        public bool AreEqual(ksVector3 a, ksVector3 b) { return a == b; }
        public bool IsZero(ksVector3 delta) { return delta == ksVector3.Zero; }
    }

    // Linear space between colors
    internal class ColorSpace : ISpace<ksColor, ksColor>
    {
        public ksColor Zero { get { return ksColor.Zero; } }
        public ksColor Add(ksColor lhs, ksColor rhs) { return lhs + rhs; }
        public ksColor Subtract(ksColor lhs, ksColor rhs) { return lhs - rhs; }
        public ksColor Multiply(ksColor lhs, float rhs) { return lhs * rhs; }
        public ksColor AddDeltas(ksColor lhs, ksColor rhs) { return lhs + rhs; }
        public float Magnitude(ksColor delta)
        {
            // Treats the four channels as one vector, so alpha counts like any color channel.
            return ksMath.Sqrt(delta.R * delta.R + delta.G * delta.G + delta.B * delta.B + delta.A * delta.A);
        }
        public float CompareDeltas(ksColor lhs, ksColor rhs) { return Magnitude(lhs - rhs); }
        public ksColor Interpolate(ksColor from, ksColor to, float t) { return ksColor.Lerp(from, to, t); }
        public ksColor MoveTowards(ksColor start, ksColor target, float distance)
        {
            return ksColor.MoveTowards(start, target, distance);
        }
        public bool AreEqual(ksColor a, ksColor b) { return a == b; }
        public bool IsZero(ksColor delta) { return delta == ksColor.Zero; }
    }

    // Uses ranges to pick the shortest direction to an endpoint.
    internal class RangeSpace : ISpace<float, float>
    {
        public float Zero { get { return 0; } }
        public RangeSpace() { m_range = new ksRange(-1f, 1f); }
        public RangeSpace(float min, float max) { m_range = new ksRange(min, max); }

        /// <summary>
        /// Sums are wrapped back into the range, but AddDeltas leaves deltas unwrapped, so a
        /// combined delta can exceed one range width.
        /// </summary>
        public float Add(float lhs, float rhs) { return m_range.Wrap(lhs + rhs); }
        /// <summary>
        /// Passes rhs before lhs, the same swapped order that CircleSpace and RotationSpace use.
        /// </summary>
        public float Subtract(float lhs, float rhs) { return m_range.Delta(rhs, lhs); }
        public float Multiply(float lhs, float rhs) { return lhs * rhs; }
        public float AddDeltas(float lhs, float rhs) { return lhs + rhs; }
        public float Magnitude(float delta) { return Math.Abs(delta); }
        public float CompareDeltas(float lhs, float rhs) { return Math.Abs(lhs - rhs); }
        public float Interpolate(float from, float to, float t) { return m_range.Slerp(from, to, t); }
        public float MoveTowards(float start, float target, float distance)
        {
            return m_range.MoveTowards(start, target, distance);
        }
        public void SetRange(float min, float max) { m_range.SetRange(min, max); }
        /// <summary>
        /// Compares wrapped values, so two values one whole range apart count as equal.
        /// </summary>
        public bool AreEqual(float a, float b) { return m_range.Wrap(a) == m_range.Wrap(b); }
        public bool IsZero(float delta) { return delta == 0; }

        ksRange m_range;
    }

    // Extension into polar coordinates for a vector of space.
    // X is the normalized direction in radians, Y is the magnitude.
    internal class CircleSpace : ISpace<ksVector2, ksVector2>
    {
        public const float DELTA_MAGNITUDE_WEIGHT = 30;
        public ksVector2 Zero { get { return ksVector2.Zero; } }
        public ksVector2 Add(ksVector2 direction, ksVector2 delta)
        {
            // Rotates by delta.X radians, then adds delta.Y to the length and clamps it at zero,
            // so shrinking never flips the vector to the opposite side.
            direction = ksVector2.RotateRadians(direction, delta.X);
            var magnitude = Math.Max(direction.Magnitude() + delta.Y, 0f);
            return direction.Normalized() * magnitude;
        }
        public ksVector2 Subtract(ksVector2 lhs, ksVector2 rhs)
        {
            // X is ksVector2.DeltaRadians(rhs, lhs), the angle part that Add rotates by, and Y is
            // the difference in lengths that Add adds back.
            return new ksVector2(ksVector2.DeltaRadians(rhs, lhs), lhs.Magnitude() - rhs.Magnitude());
        }
        public ksVector2 Multiply(ksVector2 lhs, float rhs) { return lhs * rhs; }
        public ksVector2 AddDeltas(ksVector2 lhs, ksVector2 rhs) { return lhs + rhs; }
        public float Magnitude(ksVector2 delta)
        {
            // Converts the angle from radians to degrees and scales length by
            // DELTA_MAGNITUDE_WEIGHT, so one unit of length counts like 30 degrees; a delta of
            // (π/2, 1) measures √(90² + 30²) ≈ 94.9.
            delta.X *= 57.29578f;
            delta.Y *= DELTA_MAGNITUDE_WEIGHT;
            return delta.Magnitude();
        }
        public float CompareDeltas(ksVector2 lhs, ksVector2 rhs)
        {
            return Magnitude(lhs - rhs);
        }

        public ksVector2 Interpolate(ksVector2 from, ksVector2 to, float t)
        {
            return ksVector2.Slerp(from, to, t, true);
        }
        public ksVector2 MoveTowards(ksVector2 start, ksVector2 target, float amount)
        {
            var delta = ksVector2.DeltaDegrees(start, target);
            // amount uses the same measure as Magnitude; with a 90 degree turn and no change in
            // length, amount 30 moves one third of the way along the slerp.
            var radii = (target.Magnitude() - start.Magnitude()) * DELTA_MAGNITUDE_WEIGHT;

            // Distance uses the same degree-plus-weighted-length measure as Magnitude. A distance
            // within amount, zero included, goes straight to the target.
            var distance = (float)Math.Sqrt(delta * delta + radii * radii);
            var amount01 = (distance <= amount) ? 1f : Math.Min(amount / distance, 1f);

            return ksVector2.Slerp(start, target, amount01, true);
        }
        public bool AreEqual(ksVector2 a, ksVector2 b) { return a == b; }
        public bool IsZero(ksVector2 delta) { return delta == ksVector2.Zero; }
    }

    // Extension into spherical coordinates for a vector of space.
    internal class SphereSpace : ISpace<ksVector3, SphereSpace.Delta>
    {
        public const float DELTA_MAGNITUDE_WEIGHT = 30;
		
		// Represents changes to a spherical vector
		internal struct Delta
		{
			/// <summary>
			/// Angular is an angular displacement vector in radians and Magnitude is the change in
			/// length.
			/// </summary>
			public ksVector3 Angular;
			public float Magnitude;

			// Pre-build functions for marshaling.  This allows it to work on ios
			static Delta()
			{
				// Initialize flattens a Delta to four floats in the order X, Y, Z, Magnitude, and
				// Convert reads them back in that order, so the two must change together.
				ksMultiType.Initialize[typeof(Delta)] = (multiType, value) =>
				{
					Delta delta = (Delta)value;
                    multiType.FloatArray = new float[] { 
                        delta.Angular.X, delta.Angular.Y, delta.Angular.Z,  delta.Magnitude };
				};

				ksMultiType.Convert[typeof(Delta)] = (multiType) =>
				{
					float[] f = (float[])multiType;
					return new Delta() { Angular = new ksVector3(f[0], f[1], f[2]), Magnitude = f[3] };
				};
			}		
		}
		
        public Delta Zero { get { return new Delta(); } }
        public ksVector3 Add(ksVector3 direction, Delta delta)
        {
            // Applies the rotation first, then adds the length change and clamps it at zero as
            // CircleSpace does.
            direction *= ksQuaternion.FromAngularDisplacementRadians(delta.Angular);
            var magnitude = Math.Max(direction.Magnitude() + delta.Magnitude, 0f);
            return direction.Normalized() * magnitude;
        }
        public Delta Subtract(ksVector3 lhs, ksVector3 rhs)
        {
            return new Delta()
            {
                Angular = ksQuaternion.FromVectorDelta(rhs, lhs).ToAngularDisplacementRadians(),
                Magnitude = lhs.Magnitude() - rhs.Magnitude(),
            };
        }
        public Delta Multiply(Delta delta, float scalar)
        {
            delta.Angular *= scalar;
            delta.Magnitude *= scalar;
            return delta;
        }
        public Delta AddDeltas(Delta lhs, Delta rhs)
        {
            // Composes the two rotations through quaternions, lhs then rhs, instead of summing the
            // angle vectors, so order can matter; length changes are simply summed.
            var q3 = ksQuaternion.AddAngularDisplacementRadians(ksQuaternion.Identity, lhs.Angular);
            q3 = ksQuaternion.AddAngularDisplacementRadians(q3, rhs.Angular);

            return new Delta()
            {
                Angular = q3.ToAngularDisplacementRadians(),
                Magnitude = lhs.Magnitude + rhs.Magnitude
            };
        }
        public float Magnitude(Delta delta)
        {
            var angularDegrees = delta.Angular.Magnitude() * 57.29578f;
            var radiusDegrees = delta.Magnitude * DELTA_MAGNITUDE_WEIGHT;
            return ksMath.Sqrt(angularDegrees * angularDegrees + radiusDegrees * radiusDegrees);            
        }
        public float CompareDeltas(Delta lhs, Delta rhs)
        {
            // Unlike AddDeltas, this subtracts the angle vectors component by component, then
            // applies the same degree and weight measure as Magnitude.
            var angularDegrees = (lhs.Angular - rhs.Angular).Magnitude() * 57.29578f;
            var radiusDegrees = (lhs.Magnitude - rhs.Magnitude) * DELTA_MAGNITUDE_WEIGHT;
            return (float)Math.Sqrt(angularDegrees * angularDegrees + radiusDegrees * radiusDegrees);            
        }

        public ksVector3 Interpolate(ksVector3 from, ksVector3 to, float t)
        {
            return ksVector3.Slerp(from, to, t, true);
        }
        public ksVector3 MoveTowards(ksVector3 start, ksVector3 target, float amount)
        {
            var delta = ksVector3.DeltaDegrees(start, target);
            var radii = (target.Magnitude() - start.Magnitude()) * DELTA_MAGNITUDE_WEIGHT;

            var distance = (float)Math.Sqrt(delta * delta + radii * radii);
            // Same fraction as in CircleSpace: with a 60 degree gap and equal lengths, amount 15
            // moves a quarter of the way; an amount at or beyond the gap is capped at 1.
            var amount01 = Math.Min(amount / distance, 1f);

            return ksVector3.Slerp(start, target, amount01, true);
        }
        public bool AreEqual(ksVector3 a, ksVector3 b) { return a == b; }
        /// <summary>
        /// Zero only when both the rotation and the length change are zero.
        /// </summary>
        public bool IsZero(Delta delta) { return delta.Angular == ksVector3.Zero && delta.Magnitude == 0; }
    }

    // Actually uses quaternion rotation
    internal class RotationSpace : ISpace<ksQuaternion, ksVector3>
    {
        public ksVector3 Zero { get { return ksVector3.Zero; } }
        /// <summary>
        /// Values are quaternions and deltas are angular displacement vectors; Subtract takes the
        /// displacement from rhs to lhs, and Add applies one to a rotation.
        /// </summary>
        public ksQuaternion Add(ksQuaternion rotation, ksVector3 angularDisplacement)
        {
            return ksQuaternion.AddAngularDisplacement(rotation, angularDisplacement);
        }
        public ksVector3 Subtract(ksQuaternion lhs, ksQuaternion rhs)
        {
            return ksQuaternion.AngularDisplacement(rhs, lhs);
        }
        public ksVector3 Multiply(ksVector3 lhs, float rhs) { return lhs * rhs; }
        public ksVector3 AddDeltas(ksVector3 lhs, ksVector3 rhs)
        {
            // Composes the two displacements as rotations starting from the identity, as
            // SphereSpace.AddDeltas does, then converts the result back to one vector.
            var q3 = ksQuaternion.AddAngularDisplacement(ksQuaternion.Identity, lhs);
            q3 = ksQuaternion.AddAngularDisplacement(q3, rhs);
            return q3.ToAngularDisplacement();
        }
        public float Magnitude(ksVector3 delta) { return delta.Magnitude(); }
        /// <summary>
        /// Compares displacement vectors component by component, not by composing them.
        /// </summary>
        public float CompareDeltas(ksVector3 lhs, ksVector3 rhs) { return (lhs - rhs).Magnitude(); }
        public ksQuaternion Interpolate(ksQuaternion from, ksQuaternion to, float t) { return ksQuaternion.Slerp(from, to, t); }
        /// <summary>
        /// The step is handed to RotateTowards directly as degrees, unlike the weighted measure
        /// that CircleSpace and SphereSpace use.
        /// </summary>
        public ksQuaternion MoveTowards(ksQuaternion start, ksQuaternion target, float degrees)
        {
            return ksQuaternion.RotateTowards(start, target, degrees);
        }
        public bool AreEqual(ksQuaternion a, ksQuaternion b) { return a == b; }
        public bool IsZero(ksVector3 delta) { return delta == ksVector3.Zero; }
    }
}
