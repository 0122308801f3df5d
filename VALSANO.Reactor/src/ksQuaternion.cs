/*
 * Quaternion value type whose four component floats share their bytes with a
 * UnityEngine.Quaternion, so conversions to and from Unity reinterpret memory instead of copying
 * fields. Degree methods scale by 57.29578 or 0.017453292 and call the radian method that does the
 * work, as ToEuler does with ToEulerRadians. Angle measures, blends and displacements treat q and
 * -q as the same rotation. They flip one input whenever the four-component dot product is
 * negative. FromAxisAngleRadians, FromVectorDelta and Lerp finish in the private Normalized, which
 * turns near-zero input into identity.
 */
namespace VALSANO.Reactor
{
    using System.Runtime.InteropServices;
    using UnityEngine;

    /// <summary>
    /// Explicit layout places the four floats at offsets 0, 4, 8 and 12 and overlays
    /// m_unityQuaternion on the same 16 bytes, so writing either view changes the other.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct ksQuaternion
    {
        [FieldOffset(0)] private float m_x;
        [FieldOffset(4)] private float m_y;
        [FieldOffset(8)] private float m_z;
        [FieldOffset(12)] private float m_w;
        /// <summary>
        /// Only the Unity conversion operators read or write this overlay. They depend on Unity's
        /// x, y, z, w fields lying in the same order as m_x through m_w.
        /// </summary>
        [FieldOffset(0)] private Quaternion m_unityQuaternion;

        /// <summary>
        /// Identity returns this by value, so callers get a copy of (0, 0, 0, 1) and cannot alter
        /// the shared one.
        /// </summary>
        private static ksQuaternion m_identity = new ksQuaternion(0f, 0f, 0f, 1f);

        public static ksQuaternion Identity { get { return m_identity; } }
        public float X { get { return m_x; } set { m_x = value; } }
        public float Y { get { return m_y; } set { m_y = value; } }
        public float Z { get { return m_z; } set { m_z = value; } }
        public float W { get { return m_w; } set { m_w = value; } }

        public float this[int index]
        {
            get
            {
                // Index 0 to 3 maps to X, Y, Z, W; the float[] conversion and
                // GetFirstNonZeroComponentSign rely on this order.
                switch (index)
                {
                    case 0: return m_x;
                    case 1: return m_y;
                    case 2: return m_z;
                    case 3: return m_w;
                    default: throw new System.IndexOutOfRangeException("ksQuaternion index " + index + " out of range.");
                }
            }

            set
            {
                switch (index)
                {
                    case 0: m_x = value; break;
                    case 1: m_y = value; break;
                    case 2: m_z = value; break;
                    case 3: m_w = value; break;
                    default: throw new System.IndexOutOfRangeException("ksQuaternion index " + index + " out of range.");
                }
            }
        }

        public ksQuaternion(float x, float y, float z, float w)
        {
            // Zeroes every field first, including the overlapping m_unityQuaternion. A struct
            // constructor must assign every field, and the compiler does not know that setting the
            // four floats also covers the overlay.
            this = new ksQuaternion();
            m_x = x;
            m_y = y;
            m_z = z;
            m_w = w;
        }

        public static implicit operator float[](ksQuaternion value)
        {
            // Allocates a new four-element array on each conversion.
            return new float[4] {value.X, value.Y, value.Z, value.W};
        }

        public static implicit operator ksQuaternion(float[] value)
        {
            // A null array gives identity, but a short array does not: missing components stay 0,
            // so {0, 0, 1} becomes (0, 0, 1, 0) with W = 0. Entries past index 3 are ignored.
            if (value == null)
                return Identity;
            ksQuaternion q = new ksQuaternion();
            int length = System.Math.Min(value.Length, 4);
            for (int i = 0; i < length; i++)
                q[i] = value[i];
            return q;
        }

        /// <summary>Returns whether the first non-zero component is positive. If the quaternion is entirely zero, logs a warning and returns <c>true</c>.</summary>
        internal bool GetFirstNonZeroComponentSign()
        {
            // Checks X, Y, Z, W in that order, so (0, -0.5, 0.5, 0.7) returns false because Y is
            // the first non-zero value.
            for (int i = 0; i < 4; i++)
            {
                if (this[i] != 0.0f)
                    return this[i] > 0.0f;
            }

            ksLog.Warning(nameof(ksQuaternion), "Quaternion has all 0 values.");
            return true;
        }

        /// <summary>Normalizes this quaternion to unit length.</summary>
        public void Normalize()
        {
            // Goes through Normalized, so a near-zero quaternion becomes identity instead of
            // staying zero.
            this = Normalized(this);
        }

        /// <summary>Returns the inverse of this quaternion.</summary>
        public ksQuaternion Inverse()
        {
            ksQuaternion inverse = new ksQuaternion();
            // Returns the conjugate divided by the squared length, which for a unit quaternion is
            // just the conjugate. For example, (0, 0, 2, 0) has dot 4 and inverts to (0, 0, -0.5,
            // 0). For an all-zero quaternion invDot is infinite, and 0 times infinity makes every
            // component NaN.
            float dot = X * X + Y * Y + Z * Z + W * W;
            float invDot = 1.0f / dot;

            inverse.X = -X * invDot;
            inverse.Y = -Y * invDot;
            inverse.Z = -Z * invDot;
            inverse.W =  W * invDot;
            return inverse;
        }

        /// <summary>Sets this quaternion to its inverse.</summary>
        public void Invert()
        {
            this = Inverse();
        }

        /// <summary>Returns the Euler angles in degrees corresponding to this quaternion.</summary>
        public ksVector3 ToEuler()
        {
            return ToEulerRadians() * 57.29578f;
        }

        /// <summary>Returns the Euler angles in radians corresponding to this quaternion.</summary>
        public ksVector3 ToEulerRadians()
        {
            float sqrX = X * X;
            float sqrY = Y * Y;
            float sqrZ = Z * Z;

            // test is 2(WX - YZ), the sine of the X-axis angle. Beyond ±0.999 the Y and Z angles
            // cannot be told apart, so Z is forced to 0 and the whole remaining turn goes to Y.
            // Example: 90° about X is (0.7071, 0, 0, 0.7071), giving test 1.0, X = π/2, Y =
            // 2·atan2(0, 0.7071) = 0 and Z = 0.
            float test = 2.0f * (W * X - Y * Z);
            float yaw, pitch, roll;
            if (test > 0.999f)
            {
                yaw = 2.0f * (float)System.Math.Atan2(Y, W);
                pitch = 1.5707964f;
                roll = 0.0f;
            }
            else if (test < -0.999f)
            {
                yaw = 2.0f * (float)System.Math.Atan2(Y, W);
                pitch = -1.5707964f;
                roll = 0.0f;
            }
            else
            {
                // Identity gives test 0 and atan2(0, 1) = 0 for both atan terms, so all three
                // angles are 0.
                yaw = (float)System.Math.Atan2(2.0f * (W * Y + X * Z), 1.0f - 2.0f * (sqrX + sqrY));
                pitch = (float)System.Math.Asin(test);
                roll = (float)System.Math.Atan2(2.0f * (W * Z + X * Y), 1.0f - 2.0f * (sqrX + sqrZ));
            }

            // The result holds pitch in X, yaw in Y and roll in Z, the same slots FromEulerRadians
            // reads.
            return new ksVector3(pitch, yaw, roll);
        }

        /// <summary>Returns a quaternion from the given Euler angles in degrees.</summary>
        public static ksQuaternion FromEuler(ksVector3 euler)
        {
            return FromEulerRadians(euler * 0.017453292f);
        }

        /// <summary>Returns a quaternion from the given Euler angles in radians.</summary>
        public static ksQuaternion FromEulerRadians(ksVector3 euler)
        {
            ksQuaternion quaternion = new ksQuaternion();
            // Half of the X, Y and Z angles feed the sine and cosine products below; these run in
            // double and are narrowed once per component. With only X set to a, the result is
            // (sin(a/2), 0, 0, cos(a/2)), a turn of a about X. For example, X = π gives about (1,
            // 0, 0, 0).
            float halfRoll = euler.X * 0.5f;
            float halfPitch = euler.Y * 0.5f;
            float halfYaw = euler.Z * 0.5f;

            double sinRoll = System.Math.Sin(halfRoll);
            double cosRoll = System.Math.Cos(halfRoll);
            double sinPitch = System.Math.Sin(halfPitch);
            double cosPitch = System.Math.Cos(halfPitch);
            double sinYaw = System.Math.Sin(halfYaw);
            double cosYaw = System.Math.Cos(halfYaw);

            quaternion.X = (float)(sinRoll * cosPitch * cosYaw + cosRoll * sinPitch * sinYaw);
            quaternion.Y = (float)(cosRoll * sinPitch * cosYaw - sinRoll * cosPitch * sinYaw);
            quaternion.Z = (float)(cosRoll * cosPitch * sinYaw - sinRoll * sinPitch * cosYaw);
            quaternion.W = (float)(cosRoll * cosPitch * cosYaw + sinRoll * sinPitch * sinYaw);

            return quaternion;
        }

        /// <summary>Gets the axis/angle, given in degrees, corresponding to this quaternion.</summary>
        public void ToAxisAngle(out ksVector3 axis, out float angle)
        {
            ToAxisAngleRadians(out axis, out angle);
            angle *= 57.29578f;
        }

        /// <summary>Gets the axis/angle, given in radians, corresponding to this quaternion.</summary>
        public void ToAxisAngleRadians(out ksVector3 axis, out float angle)
        {
            // A zero vector part, as in identity or its negative, has no axis, so (1, 0, 0) is
            // returned and the angle below comes out 0 or about 0.
            if (X == 0.0f && Y == 0.0f && Z == 0.0f)
            {
                axis = new ksVector3(1, 0, 0);
            }
            else
            {
                ksVector3 normal = new ksVector3(X, Y, Z);
                normal.Normalize();
                axis = normal;
            }

            // The squares are summed in float and can overflow to infinity. !(t <=
            // double.MaxValue) catches that, and also NaN. Dividing every part by the largest
            // vector component keeps the ratio between t and W that Atan2 needs, while bringing t
            // down to at most √3.
            double t = System.Math.Sqrt(X * X + Y * Y + Z * Z);
            double divisor = W;
            if (!(t <= double.MaxValue))
            {
                double largest = System.Math.Max(System.Math.Abs(X), System.Math.Max(System.Math.Abs(Y), System.Math.Abs(Z)));
                double scaledX = X / largest;
                double scaledY = Y / largest;
                double scaledZ = Z / largest;
                t = System.Math.Sqrt(scaledX * scaledX + scaledY * scaledY + scaledZ * scaledZ);
                divisor = W / largest;
            }

            // Since t is never negative, Atan2 lies in [0, π], and doubling gives [0, 2π], which
            // is then folded into (-π, π]. Example: W = -0.7071, X = 0.7071 gives 3π/4, then 3π/2,
            // then -π/2, which is -90° about +X.
            angle = (float)System.Math.Atan2(t, divisor) * 2.0f;
            if (angle > System.Math.PI)
            {
                angle -= 6.2831855f;
            }
            else if (angle <= -System.Math.PI)
            {
                angle += 6.2831855f;
            }
        }

        /// <summary>Returns a quaternion from the given axis/angle, specified in degrees.</summary>
        public static ksQuaternion FromAxisAngle(ksVector3 axis, float angle)
        {
            angle *= 0.017453292f;
            return FromAxisAngleRadians(axis, angle);
        }

        /// <summary>Returns a quaternion from the given axis/angle, specified in radians.</summary>
        public static ksQuaternion FromAxisAngleRadians(ksVector3 axis, float angle)
        {
            // Only an exactly zero axis throws. Any other length is accepted because the axis is
            // normalized. For example, axis (0, 0, 2) with π gives about (0, 0, 1, 0).
            if (axis.MagnitudeSquared() == 0.0f)
                throw new System.InvalidOperationException("axis cannot be 0 vector");

            axis.Normalize();
            ksVector3 normal = axis * (float)System.Math.Sin(0.5 * angle);
            ksQuaternion quat = new ksQuaternion(normal.X, normal.Y, normal.Z, (float)System.Math.Cos(0.5 * angle));
            // The final normalization absorbs float rounding from the sine and cosine.
            return Normalized(quat);
        }

        /// <summary>Returns the angular displacement, measured in degrees, corresponding to this quaternion.</summary>
        public ksVector3 ToAngularDisplacement()
        {
            // Measured from identity, the result is the rotation vector: unit axis times angle.
            // For example, 90° about Z gives (0, 0, 90).
            return AngularDisplacement(Identity, this);
        }

        /// <summary>Returns the angular displacement, measured in radians, corresponding to this quaternion.</summary>
        public ksVector3 ToAngularDisplacementRadians()
        {
            return AngularDisplacementRadians(Identity, this);
        }

        /// <summary>Returns a quaternion from the given angular displacement, measured in degrees, applied to the identity quaternion.</summary>
        public static ksQuaternion FromAngularDisplacement(ksVector3 angularDisplacement)
        {
            // Same as turning identity by the rotation vector, i.e. the inverse of
            // ToAngularDisplacement up to rounding and sign.
            return AddAngularDisplacement(Identity, angularDisplacement);
        }

        /// <summary>Returns a quaternion from the given angular displacement, measured in radians, applied to the identity quaternion.</summary>
        public static ksQuaternion FromAngularDisplacementRadians(ksVector3 angularDisplacement)
        {
            return AddAngularDisplacementRadians(Identity, angularDisplacement);
        }

        /// <summary>Returns a quaternion based on the given forward direction with the standard <see cref="ksVector3.Up"/>.</summary>
        public static ksQuaternion FromDirection(ksVector3 forward)
        {
            return FromDirection(forward, ksVector3.Up);
        }

        /// <summary>Returns a quaternion based on the given forward and up directions.</summary>
        public static ksQuaternion FromDirection(ksVector3 forward, ksVector3 up)
        {
            // Both inputs are normalized before OrthoNormalize, and right is then taken as
            // Cross(up, forward), so forward and up need not be unit length.
            forward.Normalize();
            up.Normalize();
            ksVector3.OrthoNormalize(ref forward, ref up);
            var right = ksVector3.Cross(up, forward);
            right.Normalize();

            float rx = right.X, ry = right.Y, rz = right.Z;
            float ux = up.X, uy = up.Y, uz = up.Z;
            float fx = forward.X, fy = forward.Y, fz = forward.Z;
            // The nine m values hold right, up and forward as columns 0, 1 and 2 of a rotation
            // matrix.
            float m00 = rx, m01 = ux, m02 = fx;
            float m10 = ry, m11 = uy, m12 = fy;
            float m20 = rz, m21 = uz, m22 = fz;
            float tr = m00 + m11 + m22;
            var quaternion = new ksQuaternion();

            // A positive trace makes S = √(trace + 1) greater than 1, so 0.5/S stays bounded.
            // Otherwise the largest diagonal entry picks which of the three later branches takes
            // the square root, so S again comes from the largest available sum and recip does not
            // blow up. Each branch puts its 0.5·S term into a different component, as written.
            if (tr > 0.0f)
            {
                float S = (float)System.Math.Sqrt(tr + 1.0f);
                quaternion.Z = S * 0.5f;
                S = 0.5f / S;
                quaternion.X = (m02 - m20) * S;
                quaternion.Y = (m12 - m21) * S;
                quaternion.W = (m01 - m10) * S;
                return quaternion;
            }

            if (m00 >= m11 && m00 >= m22)
            {
                float S = (float)System.Math.Sqrt(1.0f + m00 - m11 - m22);
                float recip = 0.5f / S;
                quaternion.X = -(m10 + m01) * recip;
                quaternion.Y = 0.5f * S;
                quaternion.Z = (m12 - m21) * recip;
                quaternion.W = (m02 + m20) * recip;
                return quaternion;
            }

            if (m11 > m22)
            {
                float S = (float)System.Math.Sqrt(1.0f + m11 - m00 - m22);
                float recip = 0.5f / S;
                quaternion.X = -0.5f * S;
                quaternion.Y = (m01 + m10) * recip;
                quaternion.Z = (m20 - m02) * recip;
                quaternion.W = (m12 + m21) * recip;
                return quaternion;
            }

            {
                float S  =  (float)System.Math.Sqrt(1.0f + m22 - m00 - m11);
                float recip = 0.5f / S;
                quaternion.X = -(m21 + m12) * recip;
                quaternion.Y = (m20 + m02) * recip;
                quaternion.Z = (m01 - m10) * recip;
                quaternion.W = 0.5f * S;
                return quaternion;
            }
        }

        /// <summary>Returns the quaternion that rotates the start direction to the end direction.</summary>
        public static ksQuaternion FromVectorDelta(ksVector3 startDirection, ksVector3 endDirection)
        {
            // Builds the half-way rotation directly: W = |a||b| + a·b and the vector part is a ×
            // b, and normalizing turns this into the rotation from start to end. Input lengths do
            // not matter because |a||b| scales with them. For opposite vectors W is |a||b| -
            // |a||b| = 0, and if the cross product is also near zero, Normalized returns identity.
            var quaternion = new ksQuaternion();
            var axis = ksVector3.Cross(startDirection, endDirection);
            quaternion.W = (float)System.Math.Sqrt(startDirection.MagnitudeSquared() * endDirection.MagnitudeSquared());
            quaternion.W += ksVector3.Dot(startDirection, endDirection);
            quaternion.X = axis.X;
            quaternion.Y = axis.Y;
            quaternion.Z = axis.Z;
            return Normalized(quaternion);
        }

        /// <summary>Returns the quaternion rotated by the given Euler angles in degrees.</summary>
        public static ksQuaternion RotateByEuler(ksQuaternion quaternion, ksVector3 euler)
        {
            // A zero angle vector skips the product entirely. Otherwise the Euler rotation is
            // multiplied on the left, so it is applied after the existing rotation.
            if (euler.Magnitude() > 0.0f)
                quaternion = FromEuler(euler) * quaternion;

            return quaternion;
        }

        /// <summary>Returns the quaternion rotated by the given Euler angles in radians.</summary>
        public static ksQuaternion RotateByEulerRadians(ksQuaternion quaternion, ksVector3 euler)
        {
            if (euler.Magnitude() > 0.0f)
                quaternion = FromEulerRadians(euler) * quaternion;

            return quaternion;
        }

        /// <summary>Returns a string in the format <c>"(x, y, z, w)"</c>.</summary>
        public override string ToString()
        {
            // Concatenating floats formats them with the current culture; use the provider
            // overload for fixed formatting.
            return "(" + X + ", " + Y + ", " + Z + ", " + W + ")";
        }

        /// <summary>Returns a string in the format <c>"(x, y, z, w)"</c> with each component formatted using the given format.</summary>
        public string ToString(string format)
        {
            return "(" + X.ToString(format) + ", " + Y.ToString(format) + ", " + Z.ToString(format) + ", " + W.ToString(format) + ")";
        }

        /// <summary>Returns a string in the format <c>"(x, y, z, w)"</c> with each component formatted using the given provider.</summary>
        public string ToString(System.IFormatProvider provider)
        {
            return "(" + X.ToString(provider) + ", " + Y.ToString(provider) + ", " + Z.ToString(provider) + ", " + W.ToString(provider) + ")";
        }

        /// <summary>
        /// Returns the angle, measured in degrees, between the two rotations.
        /// </summary>
        /// <param name="a">First quaternion.</param>
        /// <param name="b">Second quaternion.</param>
        /// <returns>The angle, measured in degrees, between the two directions.</returns>
        public static float DeltaDegrees(ksQuaternion a, ksQuaternion b)
        {
            return DeltaRadians(a, b) * 57.29578f;
        }

        /// <summary>
        /// Returns the angle, measured in radians, between the two rotations.
        /// </summary>
        /// <param name="a">First quaternion.</param>
        /// <param name="b">Second quaternion.</param>
        /// <returns>The angle, measured in radians, between the two directions.</returns>
        public static float DeltaRadians(ksQuaternion a, ksQuaternion b)
        {
            // The absolute dot treats q and -q as equal, Min keeps rounding above 1 inside Acos's
            // domain, and the factor 2 turns the half-angle into the full angle. Example: identity
            // against 90° about Z has dot 0.7071, acos is π/4, and the result is π/2, or 90°.
            return (float)(System.Math.Acos(System.Math.Min(System.Math.Abs(Dot(a, b)), 1.0f)) * 2.0);
        }

        /// <summary>Returns the dot product of the two quaternions.</summary>
        public static float Dot(ksQuaternion a, ksQuaternion b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
        }

        /// <summary>Returns a quaternion that interpolates the given two quaternions by the given amount.</summary>
        public static ksQuaternion Lerp(ksQuaternion from, ksQuaternion to, float t)
        {
            // fromProportion holds t and weights `to`, so t = 0 returns `from` and t = 1 returns
            // `to`. t is not clamped. With a negative dot, `to` is subtracted, which blends toward
            // -to, the same rotation on the shorter arc.
            float fromProportion = t;
            float toProportion = 1.0f - fromProportion;
            var quaternion = new ksQuaternion();
            if (from.X * to.X + from.Y * to.Y + from.Z * to.Z + from.W * to.W >= 0.0f)
            {
                quaternion.X = toProportion * from.X + fromProportion * to.X;
                quaternion.Y = toProportion * from.Y + fromProportion * to.Y;
                quaternion.Z = toProportion * from.Z + fromProportion * to.Z;
                quaternion.W = toProportion * from.W + fromProportion * to.W;
            }
            else
            {
                quaternion.X = toProportion * from.X - fromProportion * to.X;
                quaternion.Y = toProportion * from.Y - fromProportion * to.Y;
                quaternion.Z = toProportion * from.Z - fromProportion * to.Z;
                quaternion.W = toProportion * from.W - fromProportion * to.W;
            }

            // Scales to unit length inline, then passes the result through Normalized once more.
            var squaredSum = (float)(quaternion.X * quaternion.X + quaternion.Y * quaternion.Y + quaternion.Z * quaternion.Z + quaternion.W * quaternion.W);
            var inverseSqrt = 1.0f / (float)System.Math.Sqrt(squaredSum);
            quaternion.X *= inverseSqrt;
            quaternion.Y *= inverseSqrt;
            quaternion.Z *= inverseSqrt;
            quaternion.W *= inverseSqrt;
            return Normalized(quaternion);
        }

        /// <summary>Returns a quaternion that spherically interpolates the given two quaternions by the given amount.</summary>
        public static ksQuaternion Slerp(ksQuaternion from, ksQuaternion to, float t)
        {
            float toContr, fromContr;
            ksQuaternion quaternion = new ksQuaternion();
            float fromProportion = t;
            // A negative dot is flipped and remembered in flag, so `to` is blended with a negated
            // weight along the shorter arc.
            float dot = from.X * to.X + from.Y * to.Y + from.Z * to.Z + from.W * to.W;
            bool flag = false;
            if (dot < 0.0f)
            {
                flag = true;
                dot = -dot;
            }

            // For nearly parallel inputs sin(ω) is close to 0, so linear weights are used instead.
            // This branch does not normalize.
            if (dot > 0.999999f)
            {
                fromContr = 1.0f - fromProportion;
                toContr = flag ? -fromProportion : fromProportion;
            }
            else
            {
                // Uses the standard weights sin((1 - t)ω)/sin ω and sin(tω)/sin ω. t is not
                // clamped, so a negative t extrapolates backwards past `from`, which RotateTowards
                // uses with t = -1.
                float omegaAngle = (float)System.Math.Acos(dot);
                float invSinOmega = (float)(1.0 / System.Math.Sin(omegaAngle));

                fromContr = (float)System.Math.Sin((1.0f - fromProportion) * omegaAngle) * invSinOmega;
                toContr = flag
                    ? (float)(-System.Math.Sin(fromProportion * omegaAngle)) * invSinOmega
                    : (float)System.Math.Sin(fromProportion * omegaAngle) * invSinOmega;
            }

            quaternion.X = fromContr * from.X + toContr * to.X;
            quaternion.Y = fromContr * from.Y + toContr * to.Y;
            quaternion.Z = fromContr * from.Z + toContr * to.Z;
            quaternion.W = fromContr * from.W + toContr * to.W;
            // The result is not normalized; near-parallel inputs can leave it slightly off unit
            // length.
            return quaternion;
        }

        /// <summary>Returns a quaternion rotated towards the target quaternion by the given amount of degrees.</summary>
        public static ksQuaternion RotateTowards(ksQuaternion start, ksQuaternion target, float deltaAngle)
        {
            ksQuaternion quaternion;
            // A zero step returns start without measuring the angle to target.
            if (deltaAngle == 0.0f)
            {
                quaternion = start;
            }
            else
            {
                // num is the step as a fraction of the remaining angle. Example: identity toward
                // 90° about Z with deltaAngle 30 gives num 1/3 and a 30° turn. If start equals
                // target, delta is 0 and num is ±infinity: a positive step returns target and a
                // negative one reaches Slerp with -1.
                float delta = DeltaDegrees(start, target);
                float num = deltaAngle / delta;
                if (num >= 0.0f)
                {
                    if (num >= 1.0f)
                    {
                        quaternion = target;
                    }
                    else
                    {
                        quaternion = Slerp(start, target, num);
                    }
                }
                else if (num <= -1.0f)
                {
                    // A negative step moves away from target, capped at one full delta backwards.
                    quaternion = Slerp(start, target, -1.0f);
                }
                else
                {
                    quaternion = Slerp(start, target, num);
                }
            }

            return quaternion;
        }

        /// <summary>Returns a quaternion rotated towards the target quaternion by the given amount of radians.</summary>
        public static ksQuaternion RotateTowardsRadians(ksQuaternion start, ksQuaternion target, float deltaAngle)
        {
            // Converted to degrees because RotateTowards compares against DeltaDegrees.
            return RotateTowards(start, target, deltaAngle * 57.29578f);
        }

        /// <summary>Returns the angular displacement, measured in degrees, between the start quaternion and end quaternion.</summary>
        public static ksVector3 AngularDisplacement(ksQuaternion start, ksQuaternion end)
        {
            return AngularDisplacementRadians(start, end) * 57.29578f;
        }

        /// <summary>Returns the angular displacement, measured in radians, between the start quaternion and end quaternion.</summary>
        public static ksVector3 AngularDisplacementRadians(ksQuaternion start, ksQuaternion end)
        {
            // start is flipped into end's hemisphere so theta measures the shorter arc. Dot is
            // clamped to 1 so Acos stays defined.
            float dot = Dot(start, end);
            if (dot < 0.0f)
            {
                start.X = start.X * -1.0f;
                start.Y = start.Y * -1.0f;
                start.Z = start.Z * -1.0f;
                start.W = start.W * -1.0f;
                dot *= -1.0f;
            }
            dot = System.Math.Min(dot, 1.0f);
            float theta = (float)System.Math.Acos(dot);
            float c;
            // c is θ/sin θ. Below 0.0001 it uses the series 1 + θ²/6, and below 0.000001 it uses
            // 1, which avoids dividing by a sine near zero.
            if (theta < 0.000001)
                c = 1.0f;
            else if (theta < 0.0001)
                c = 1.0f + theta * theta / 6.0f;
            else
                c = theta / (float)System.Math.Sin(theta);

            // s holds cos θ, i.e. the clamped dot, not a sine.
            float s = (float)System.Math.Cos(theta);

            // c·(end - cos θ·start) is the tangent of the arc at start, scaled so its length
            // equals θ.
            var resultQuat = new ksQuaternion()
            {
                X = c * (end.X - s * start.X),
                Y = c * (end.Y - s * start.Y),
                Z = c * (end.Z - s * start.Z),
                W = c * (end.W - s * start.W),
            };

            // Multiplying by start's inverse gives a quaternion with W near 0 whose vector part is
            // half the world rotation vector, and doubling it gives axis times angle. Example:
            // identity to (0, 0, 0.7071, 0.7071) gives θ = π/4, c ≈ 1.1107, Z ≈ 0.7854 and W = 0,
            // and the result is (0, 0, 1.5708).
            var multipliedQuat = resultQuat * start.Inverse();
            ksVector3 retVal = new ksVector3(multipliedQuat.X, multipliedQuat.Y, multipliedQuat.Z) * 2;
            return retVal;
        }

        /// <summary>Returns the quaternion with the given angular displacement added in degrees.</summary>
        public static ksQuaternion AddAngularDisplacement(ksQuaternion quaternion, ksVector3 angularDisplacement)
        {
            return AddAngularDisplacementRadians(quaternion, angularDisplacement * 0.017453292f);
        }

        /// <summary>Returns the quaternion with the given angular displacement added in radians.</summary>
        public static ksQuaternion AddAngularDisplacementRadians(ksQuaternion quaternion, ksVector3 angularDisplacement)
        {
            float x = angularDisplacement.X;
            float y = angularDisplacement.Y;
            float z = angularDisplacement.Z;

            // The length of the vector is the angle and its direction is the axis. A zero vector
            // returns the input unchanged.
            float magnitude = (float)System.Math.Sqrt(x * x + y * y + z * z);
            if (magnitude <= 0)
                return quaternion;

            float cos = (float)System.Math.Cos(magnitude * 0.5f);
            float sin = (float)System.Math.Sin(magnitude * 0.5f);

            // Unit axis times sin(angle/2), with W = cos(angle/2).
            ksQuaternion rotationQuat = new ksQuaternion();
            rotationQuat.X = x * sin / magnitude;
            rotationQuat.Y = y * sin / magnitude;
            rotationQuat.Z = z * sin / magnitude;
            rotationQuat.W = cos;

            // Same product as operator * with rotationQuat on the left, but in float and without
            // normalization. Adding AngularDisplacementRadians(start, end) to start gives end or
            // -end, up to rounding.
            return new ksQuaternion()
            {
                X = rotationQuat.W * quaternion.X + rotationQuat.X * quaternion.W + rotationQuat.Y * quaternion.Z - rotationQuat.Z * quaternion.Y,
                Y = rotationQuat.W * quaternion.Y - rotationQuat.X * quaternion.Z + rotationQuat.Y * quaternion.W + rotationQuat.Z * quaternion.X,
                Z = rotationQuat.W * quaternion.Z + rotationQuat.X * quaternion.Y - rotationQuat.Y * quaternion.X + rotationQuat.Z * quaternion.W,
                W = rotationQuat.W * quaternion.W - rotationQuat.X * quaternion.X - rotationQuat.Y * quaternion.Y - rotationQuat.Z * quaternion.Z
            };
        }

        /// <summary>Negation.</summary>
        public static ksQuaternion operator -(ksQuaternion q)
        {
            // -q is the same rotation as q, but == treats them as different.
            return new ksQuaternion(-q.X, -q.Y, -q.Z, -q.W);
        }

        /// <summary>Rotation of the right hand quaternion by the left hand quaternion.</summary>
        public static ksQuaternion operator *(ksQuaternion lhs, ksQuaternion rhs)
        {
            // Hamilton product with double intermediates. When rotating points, lhs * rhs applies
            // rhs first and then lhs.
            return new ksQuaternion()
            {
                X = (float)((double)lhs.W * rhs.X + (double)lhs.X * rhs.W + (double)lhs.Y * rhs.Z - (double)lhs.Z * rhs.Y),
                Y = (float)((double)lhs.W * rhs.Y + (double)lhs.Y * rhs.W + (double)lhs.Z * rhs.X - (double)lhs.X * rhs.Z),
                Z = (float)((double)lhs.W * rhs.Z + (double)lhs.Z * rhs.W + (double)lhs.X * rhs.Y - (double)lhs.Y * rhs.X),
                W = (float)((double)lhs.W * rhs.W - (double)lhs.X * rhs.X - (double)lhs.Y * rhs.Y - (double)lhs.Z * rhs.Z)
            };
        }

        /// <summary>Rotation of the given point by the given rotation.</summary>
        public static ksVector3 operator *(ksQuaternion rotation, ksVector3 point)
        {
            // Builds the rotation matrix terms from the components. This is a pure rotation only
            // for unit quaternions; other lengths also scale the point. Example: (0, 0, 0.7071,
            // 0.7071) gives zCoeff = zwCoeff = 1, so (1, 0, 0) becomes (0, 1, 0).
            float xx = rotation.X * 2.0f;
            float yy = rotation.Y * 2.0f;
            float zz = rotation.Z * 2.0f;

            float xCoeff = rotation.X * xx;
            float yCoeff = rotation.Y * yy;
            float zCoeff = rotation.Z * zz;
            float xyCoeff = rotation.X * yy;
            float xzCoeff = rotation.X * zz;
            float yzCoeff = rotation.Y * zz;
            float xwCoeff = rotation.W * xx;
            float ywCoeff = rotation.W * yy;
            float zwCoeff = rotation.W * zz;

            return new ksVector3()
            {
                X = (float)((1.0 - ((double)yCoeff + zCoeff)) * point.X + ((double)xyCoeff - zwCoeff) * point.Y + ((double)xzCoeff + ywCoeff) * point.Z),
                Y = (float)(((double)xyCoeff + zwCoeff) * point.X + (1.0 - ((double)xCoeff + zCoeff)) * point.Y + ((double)yzCoeff - xwCoeff) * point.Z),
                Z = (float)(((double)xzCoeff - ywCoeff) * point.X + ((double)yzCoeff + xwCoeff) * point.Y + (1.0 - ((double)xCoeff + yCoeff)) * point.Z)
            };
        }

        /// <summary>Rotation of the given point by the given rotation.</summary>
        public static ksVector3 operator *(ksVector3 point, ksQuaternion rotation)
        {
            // Applies the same rotation as rotation * point; it does not apply the inverse.
            return rotation * point;
        }

        /// <summary>Equality comparison.</summary>
        public static bool operator ==(ksQuaternion lhs, ksQuaternion rhs)
        {
            // Compares components exactly, so rounding differences, q against -q, and any NaN
            // component all make this false.
            return lhs.X == rhs.X && lhs.Y == rhs.Y && lhs.Z == rhs.Z && lhs.W == rhs.W;
        }

        /// <summary>Inequality comparison.</summary>
        public static bool operator !=(ksQuaternion lhs, ksQuaternion rhs)
        {
            return !(lhs == rhs);
        }

        /// <summary>Equality as defined by <see cref="ksQuaternion.Equals(ksQuaternion)"/>.</summary>
        public override bool Equals(object obj)
        {
            // A boxed UnityEngine.Quaternion is not a ksQuaternion, so Equals returns false for it
            // even when the components match.
            if (!(obj is ksQuaternion))
                return false;
            else
                return this == (ksQuaternion)obj;
        }

        /// <summary>Returns whether the quaternion is equal to the other one.</summary>
        public bool Equals(ksQuaternion other)
        {
            return this == other;
        }

        /// <summary>Returns a hash code based on the values of the quaternion.</summary>
        public override int GetHashCode()
        {
            // Sums the component hashes, so quaternions with components permuted, such as X and Y
            // swapped, collide.
            return (X.GetHashCode() + Y.GetHashCode() + Z.GetHashCode() + W.GetHashCode());
        }

        /// <summary>Returns the quaternion normalized to unit length.</summary>
        private static ksQuaternion Normalized(ksQuaternion quaternion)
        {
            ksQuaternion q = new ksQuaternion(quaternion.X, quaternion.Y, quaternion.Z, quaternion.W);
            // Each square is computed in float before being widened, so a large component can make
            // it infinite. Only then can length exceed double.MaxValue.
            double x = q.X * q.X;
            double y = q.Y * q.Y;
            double z = q.Z * q.Z;
            double w = q.W * q.W;
            double length = x + y + z + w;

            // A squared length below 0.000001, meaning a length below 0.001, gives identity
            // instead of dividing by nearly zero.
            if (length < 0.000001)
                return new ksQuaternion(0, 0, 0, 1);

            if (length > double.MaxValue)
            {
                // Dividing by the largest absolute component makes it ±1, so the squares
                // recomputed below are finite.
                float largest = 1.0f / System.Math.Max(System.Math.Max(System.Math.Abs(q.X), System.Math.Abs(q.Y)), System.Math.Max(System.Math.Abs(q.Z), System.Math.Abs(q.W)));
                q.X *= largest;
                q.Y *= largest;
                q.Z *= largest;
                q.W *= largest;
                double scaledX = q.X * q.X;
                y = q.Y * q.Y;
                z = q.Z * q.Z;
                w = q.W * q.W;
                length = scaledX + y + z + w;
            }

            // Example: (0, 0, 3, 4) has squared length 25, so magnitude is 0.2 and the result is
            // (0, 0, 0.6, 0.8).
            var magnitude = (float)(1.0 / System.Math.Sqrt(length));
            q.X *= magnitude;
            q.Y *= magnitude;
            q.Z *= magnitude;
            q.W *= magnitude;
            return q;
        }

        /// <summary>
        /// True when the length is within 0.0001 of 1. Zero quaternions, and Slerp or
        /// AddAngularDisplacement results with drifted length, fail this check.
        /// </summary>
        public bool isValid { get { return ksMath.Abs(ksMath.Sqrt(X * X + Y * Y + Z * Z + W * W) - 1) < 0.0001; } }

        public static implicit operator Quaternion(ksQuaternion value)
        {
            // Reads the overlaid bytes, so no component-by-component copy happens.
            return value.m_unityQuaternion;
        }

        public static implicit operator ksQuaternion(Quaternion value)
        {
            // Writing the overlay on a default struct sets all four components at once.
            return new ksQuaternion { m_unityQuaternion = value };
        }

        public static ksQuaternion operator *(ksQuaternion lhs, Quaternion rhs)
        {
            // Converts rhs and uses this type's double-precision product.
            return lhs * (ksQuaternion)rhs;
        }

        public static Quaternion operator *(Quaternion lhs, ksQuaternion rhs)
        {
            // Converts rhs to Unity's type and uses Unity's multiplication and result type.
            return lhs * (Quaternion)rhs;
        }

        public static bool operator ==(ksQuaternion lhs, Quaternion rhs)
        {
            // Exact component equality through this type's ==.
            return lhs == (ksQuaternion)rhs;
        }

        public static bool operator ==(Quaternion lhs, ksQuaternion rhs)
        {
            // Uses UnityEngine.Quaternion's own ==, which treats nearly equal rotations as equal,
            // unlike the exact check when ksQuaternion is on the left.
            return lhs == (Quaternion)rhs;
        }

        public static bool operator !=(ksQuaternion lhs, Quaternion rhs)
        {
            // Both != overloads convert to ksQuaternion and compare components exactly.
            return lhs != (ksQuaternion)rhs;
        }

        public static bool operator !=(Quaternion lhs, ksQuaternion rhs)
        {
            return (ksQuaternion)lhs != rhs;
        }
    }
}
