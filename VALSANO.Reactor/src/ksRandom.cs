/*
 * Seeded random source built on System.Random that also keeps its seed, so two instances with the
 * same seed give the same sequence for the same calls. All geometric helpers draw through
 * NextDouble, directly or via NextFloat, so draw counts per call are fixed and affect every later
 * value. NextVector2() uses two draws, NextVector3() three and NextQuaternion three.
 */
namespace VALSANO.Reactor
{
    /// <summary>Random number generator.</summary>
    public class ksRandom : System.Random
    {
        private int m_seed;

        /// <summary>The seed of this random number generator.</summary>
        public int Seed { get { return m_seed; } }

        /// <summary>
        /// Masks the clock ticks to their low 32 bits before the cast, so instances created within
        /// the same tick share a seed.
        /// </summary>
        public ksRandom() : this((int)(System.DateTime.Now.Ticks & 0xFFFFFFFF)) { }

        /// <summary>Creates a random number generator with the given seed.</summary>
        public ksRandom(int seed) : base(seed)
        {
            m_seed = seed;
        }

        /// <summary>Returns a random number from 0 to 1 (inclusive min, exclusive max).</summary>
        public float NextFloat()
        {
            return (float)NextDouble();
        }

        /// <summary>Returns a random number between the given minimum and maximum.</summary>
        public float NextFloat(float min, float max)
        {
            // Maps [0, 1) onto [min, max). If min is greater than max, the values fall in (max,
            // min] instead.
            return (float)(min + (max - min) * NextDouble());
        }

        /// <summary>Returns a unit 2d vector on the unit circle centered at the origin.</summary>
        public ksVector2 NextUnitVector2()
        {
            return ksVector2.FromRadians(NextFloat() * 6.2831855f);
        }

        /// <summary>Returns a 2d vector within the unit circle centered at the origin with a uniform distribution across the area of the circle.</summary>
        public ksVector2 NextVector2()
        {
            // The square root of a uniform radius keeps the density uniform over area, since area
            // grows with r².
            return NextUnitVector2() * (float)System.Math.Sqrt(NextDouble());
        }

        /// <summary>Returns a 2d vector between the min and max magnitude centered at the origin with a uniform distribution across the area of the circular band.</summary>
        public ksVector2 NextVector2(float minMagnitude, float maxMagnitude)
        {
            minMagnitude = System.Math.Max(0, minMagnitude);
            maxMagnitude = System.Math.Max(0, maxMagnitude);

            // With max at 0 and min positive, the point lies anywhere inside a disc of radius min;
            // with both 0, no draw is made.
            if (maxMagnitude == 0)
            {
                if (minMagnitude != 0)
                    return NextVector2() * minMagnitude;

                return ksVector2.Zero;
            }

            // r² is drawn uniformly from [(min/max)², 1), its square root is taken, and the result
            // is scaled by max. Example: min 1, max 2 gives normMin 0.5 and normMin2 0.25, so the
            // radius falls in [1, 2).
            float normMin = minMagnitude / maxMagnitude;
            float normMin2 = normMin * normMin;

            return NextUnitVector2() * (float)System.Math.Sqrt(NextFloat(normMin2, 1)) * maxMagnitude;
        }

        /// <summary>Returns a unit 3d vector on the unit sphere centered at the origin.</summary>
        public ksVector3 NextUnitVector3()
        {
            // A uniform angle around Z, combined with a uniform Z in [-1, 1), gives a uniform
            // point on the sphere.
            var theta = NextFloat() * 6.2831855f;
            var phi = NextFloat(-1, 1);
            var vectorSineOnXY = (float)System.Math.Sqrt(1 - phi * phi);

            var x = vectorSineOnXY * (float)System.Math.Cos(theta);
            var y = vectorSineOnXY * (float)System.Math.Sin(theta);
            var z = phi;
            return new ksVector3(x, y, z);
        }

        /// <summary>Returns a 3d vector within the unit sphere centered at the origin with a uniform distribution across the volume of the sphere.</summary>
        public ksVector3 NextVector3()
        {
            // The cube root of a uniform value keeps the density uniform over volume.
            return NextUnitVector3() * (float)System.Math.Pow(NextDouble(), 1.0 / 3.0);
        }

        /// <summary>Returns a 3d vector between the min and max magnitude centered at the origin with a uniform distribution across the volume of the spherical band.</summary>
        public ksVector3 NextVector3(float minMagnitude, float maxMagnitude)
        {
            minMagnitude = System.Math.Max(0, minMagnitude);
            maxMagnitude = System.Math.Max(0, maxMagnitude);

            if (maxMagnitude == 0)
            {
                if (minMagnitude != 0)
                    return NextVector3() * minMagnitude;

                return ksVector3.Zero;
            }

            float normMin = minMagnitude / maxMagnitude;
            // Same scheme as the 2D band, but in cubes. Example: min 1, max 2 gives normMin3
            // 0.125, a cube root in [0.5, 1), and a radius in [1, 2).
            float normMin3 = normMin * normMin * normMin;

            return NextUnitVector3() * (float)System.Math.Pow(NextFloat(normMin3, 1), 1.0 / 3.0) * maxMagnitude;
        }

        /// <summary>Returns a uniform random quaternion. Formula: http://http.developer.nvidia.com/GPUGems3/gpugems3_ch37.html</summary>
        public ksQuaternion NextQuaternion()
        {
            // Builds a rotation facing a random direction w, then spins it about w by a random
            // angle. The spin is multiplied on the left so it is applied after the facing.
            ksVector3 w = NextUnitVector3();
            var rotQuat0 = ksQuaternion.FromDirection(w);
            var rotQuat1 = ksQuaternion.FromAxisAngleRadians(w, NextFloat() * 6.2831855f);
            return rotQuat1 * rotQuat0;
        }
    }
}
