/*
 * Interval with helpers for cyclic values such as angles. Wrap folds any value into [Min, Max),
 * and Delta, Slerp and MoveTowards build on it to move the short way around. The shared Degrees
 * and Radians instances can be changed through SetRange, and such a change is seen by every
 * caller.
 */
namespace VALSANO.Reactor
{
    using System;

    /// <summary>A range defined by a min and max.</summary>
    public class ksRange
    {
        private float m_min;
        private float m_max;

        /// <summary>
        /// Static shared instances. SetRange on one of them changes it for every user of Degrees or
        /// Radians.
        /// </summary>
        private static ksRange m_degrees = new ksRange(0f, 360f);
        private static ksRange m_radians = new ksRange(0f, 6.2831855f);

        /// <summary>Range defined in degrees (0 to 360).</summary>
        public static ksRange Degrees { get { return m_degrees; } }

        /// <summary>Range defined in radians (0 to 2π).</summary>
        public static ksRange Radians { get { return m_radians; } }

        /// <summary>The min.</summary>
        public float Min { get { return m_min; } }

        /// <summary>The max.</summary>
        public float Max { get { return m_max; } }

        /// <summary>Creates a range from the given min and max.</summary>
        public ksRange(float min, float max)
        {
            m_min = min;
            m_max = max;
        }

        /// <summary>Sets the min and max. Logs a warning if the min is larger than the max.</summary>
        public void SetRange(float min, float max)
        {
            m_min = min;
            m_max = max;

            // Values are stored even when min exceeds max; Wrap then returns Min and Delta returns
            // 0.
            if (m_max < m_min)
                ksLog.Warning(this, "min (" + min + ") is larger than max (" + max + ").");
        }

        /// <summary>Returns the value wrapped to within the range [Min..Max).</summary>
        public float Wrap(float value)
        {
            float range = m_max - m_min;
            // An empty or inverted range collapses every value to Min.
            if (range <= 0)
                return m_min;

            // Values already inside the range are returned untouched. Because C# % keeps the sign
            // of the dividend, a negative remainder gets range added. Example in degrees: -30
            // becomes 330, and 725 becomes 5.
            if (value >= m_max || value < m_min)
            {
                value -= m_min;
                value %= range;
                if (value < 0)
                    value += range;

                value += m_min;
            }

            return value;
        }

        /// <summary>Returns the value clamped to within the range [Min..Max].</summary>
        public float Clamp(float value)
        {
            value = Math.Max(value, m_min);
            value = Math.Min(value, m_max);
            return value;
        }

        /// <summary>Returns the shortest signed difference between the two values within the range.</summary>
        public float Delta(float from, float to)
        {
            var range = m_max - m_min;
            if (range <= 0)
                return 0;

            // Wrapping the raw difference and then folding it into ±half the range picks the
            // shorter way. Example in degrees: 350 to 10 wraps -340 to 20. 10 to 350 wraps to 340,
            // which is past 180 and becomes -20.
            var delta = Wrap(to - from);

            var halfRange = range * 0.5f;
            if (delta > halfRange)
                delta -= range;
            else if (delta < -halfRange)
                delta += range;

            return delta;
        }

        /// <summary>Returns the interpolation along the shortest path within the range by the given amount.</summary>
        public float Slerp(float from, float to, float t)
        {
            // t is not clamped, so values outside [0, 1] overshoot along the same path.
            return Wrap(from + Delta(from, to) * t);
        }

        /// <summary>
        /// Moves the start value towards the target along the shortest path within the range by the given distance. If the
        /// target is within the distance, the target is returned, otherwise the value wrapped within the range is returned.
        /// </summary>
        public float MoveTowards(float start, float target, float distance)
        {
            var delta = Delta(start, target);
            // Snaps to target once it lies within distance; otherwise steps distance toward it by
            // the sign of the shorter path, then wraps.
            if (Math.Abs(delta) <= distance)
                return target;

            var dir = delta > 0 ? 1 : -1;

            return Wrap(start + (distance * dir));
        }
    }
}
