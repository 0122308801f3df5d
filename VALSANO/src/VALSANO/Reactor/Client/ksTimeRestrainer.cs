using System;

namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// Restrains the time of the client's simulation so that in the event that it
    /// becomes disconnected, the simulation will not run too far ahead before it steadies out.
    /// </summary>
    public class ksTimeRestrainer : ksITimeAdjuster
    {
        private float m_slowTime;
        /// <summary>
        /// Gets/sets the exptrapolation time past which the clock speed will slow down.
        /// </summary>
        public float SlowTime { get { return m_slowTime; } set { m_slowTime = value; } }

        private float m_maxTime;
        /// <summary>
        /// Gets/sets the max amount of extrapolation time. Once reached, the deltatime
        /// will be zero as the simulation pauses.
        /// </summary>
        public float MaxTime { get { return m_maxTime; } set { m_maxTime = value; } }

        private float m_extrapolationTime;
        private object m_lock = new object();

        /// <summary>
        /// This is the amount of time the client has extrapolated.
        /// Strictly readable.
        /// </summary>
        public float ExtrapolationTime { get { return m_extrapolationTime; } }

        public ksTimeRestrainer(float slowTime, float maxTime)
        {
            m_slowTime = slowTime;
            m_maxTime = maxTime;
        }

        public ksTimeRestrainer() : this(0.5f, 1.5f)
        {

        }

        /// <summary>
        /// Initializes the object for use.
        /// </summary>
        public void Initialize()
        {
            m_extrapolationTime = 0;
        }

        /// <summary>
        /// Called just before the server physics states update.
        /// </summary>
        /// <param name="unscaledDeltaTime">The time elapsed since the last server frame.</param>
        /// <param name="frameNum">The current synchronization number of the server.</param>
        public void OnServerUpdate(float unscaledDeltaTime, UInt64 frameNum)
        {
            // Lock for thread safety. This may be changed between the frame state capture
            // thread and the main thread. Should not impact performance that much.
            lock (m_lock)
            {
                // A server update resets the count to minus that frame's length, so extrapolation
                // time goes positive only after the client outruns the frame.
                m_extrapolationTime = -unscaledDeltaTime;
            }
        }

        /// <summary>
        /// Restricts the deltaTime passed to the battle physics for extrapolation
        /// beyond a certain threshold.
        /// </summary>
        /// <param name="deltaTime">The input delta time.</param>
        /// <param name="unscaledDeltaTime">The delta time without the time scale.</param>
        /// <returns>The restrained delta time.</returns>
        public float OnClientUpdate(float deltaTime, float unscaledDeltaTime)
        {
            // Past MaxTime the simulation is frozen by returning zero; a zero unscaled delta also
            // avoids dividing by zero below.
            if (m_extrapolationTime > m_maxTime || unscaledDeltaTime == 0)
                return 0;

            lock (m_lock)
            {
                m_extrapolationTime += unscaledDeltaTime;
            }
            // Read after the lock, so a concurrent server update can change it before it is used.
            float extrapolationTime = m_extrapolationTime;

            if (extrapolationTime > m_slowTime)
            {
                // The scale is the eased curve's growth over this frame divided by the real
                // elapsed time, so delta time shrinks smoothly toward zero at MaxTime.
                float deltaExtrapolationTime = AdjustTime(extrapolationTime) - AdjustTime(extrapolationTime - unscaledDeltaTime);
                deltaTime *= deltaExtrapolationTime / unscaledDeltaTime;
            }
            
            return deltaTime;
        }

        /// <summary>
        /// Adjust the given time.
        /// </summary>
        /// <param name="time">The amount of time that has passed.</param>
        /// <returns>The adjusted time.</returns>
        private float AdjustTime(float time)
        {
            // Below SlowTime time passes unchanged.
            if (time < m_slowTime)
                return time;

            time = Math.Min(time, m_maxTime);

            // Normalize time to a 0-1 range between the time and max time
            float range = m_maxTime - m_slowTime;
            // With the defaults 0.5 and 1.5, time 1.0 normalizes to 0.5, eases to 0.375, and maps
            // back to 0.875.
            float normalTime = (time - m_slowTime) / range;

            // Apply an ease out curve to the normalized time
            normalTime -= 0.5f * normalTime * normalTime;

            // Unnormalize the time and return
            return m_slowTime + normalTime * range;
        }
    }
}
