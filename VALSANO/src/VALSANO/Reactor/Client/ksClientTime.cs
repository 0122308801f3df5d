/*
 * Extends the shared time type with client-side values: adjusted, real and server deltas plus the
 * server clock time. Their setters are internal, so code outside the assembly can only read them.
 * Scaled deltas are computed on read by multiplying the stored unscaled value by the inherited
 * m_timeScale. Zero is a single shared instance created on first access.
 */
using System;
using UnityEngine;

namespace VALSANO.Reactor.Client
{
    public class ksClientTime : ksTime
    {
        static ksClientTime m_zero = null;

        public static ksClientTime Zero
        {
            get
            {
                // Casting to object compares the reference itself, so any == operator defined on
                // the type is not used.
                if ((object)m_zero == null)
                {
                    m_zero = new ksClientTime();
                }
                return m_zero;
            }
        }

        float m_adjustedUnscaledDelta;
        float m_realDelta;
        double m_serverTime;
        float m_serverUnscaledDelta;

        public float AdjustedDelta
        {
            // For example, an unscaled delta of 0.02 with a time scale of 0.5 gives 0.01.
            get { return m_adjustedUnscaledDelta * m_timeScale; }
        }

        public float AdjustedUnscaledDelta
        {
            get { return m_adjustedUnscaledDelta; }
            internal set { m_adjustedUnscaledDelta = value; }
        }

        public float RealDelta
        {
            get { return m_realDelta; }
            internal set { m_realDelta = value; }
        }

        public double ServerTime
        {
            get { return m_serverTime; }
            internal set { m_serverTime = value; }
        }

        public float ServerDelta
        {
            // Scaled the same way as AdjustedDelta, from the stored server unscaled delta.
            get { return m_serverUnscaledDelta * m_timeScale; }
        }

        public float ServerUnscaledDelta
        {
            get { return m_serverUnscaledDelta; }
            internal set { m_serverUnscaledDelta = value; }
        }

        [Obsolete("Use TimeScale instead.")]
        public float ServerTimeScale
        {
            // Returns the same inherited scale as TimeScale.
            get { return m_timeScale; }
        }
    }
}
