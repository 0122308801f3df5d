using System.Collections.Generic;

namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// A class to track counters such as bandwidth
    /// </summary>
    public static class ksNetCounters
    {
        /// <summary>
        /// The type of counter to get information for.
        /// </summary>
        public enum CounterType
        {
            /// <summary>
            /// Total bytes received from the server since last frame
            /// </summary>
            RX_FRAMES,

            /// <summary>
            /// Total bytes received, including reliable transport overhead since last frame
            /// </summary>
            RX_TOTAL,

            /// <summary>
            /// Total bytes received from room events since last frame
            /// </summary>
            RX_EVENTS,

            /// <summary>
            /// Total bytes received from entity and weapon updates since last frame
            /// </summary>
            RX_TRANSFORM_UPDATE,

            /// <summary>
            /// Total bytes received from entity and weapon updates since last frame when they include full transforms
            /// </summary>
            RX_TRANSFORM_FULL,

            /// <summary>
            /// Total bytes received from player input since last frame
            /// </summary>
            RX_INPUT,

            /// <summary>
            /// Total bytes received from room properties since last frame
            /// </summary>
            RX_ROOM_PROPS,

            /// <summary>
            /// Total bytes received from player properties since last frame
            /// </summary>
            RX_PLAYER_PROPS,

            /// <summary>
            /// Total bytes received from entity properties since last frame
            /// </summary>
            RX_ENTITY_PROPS,

            /// <summary>
            /// Total bytes received from model updates since last frame
            /// </summary>
            RX_MODEL_UPDATES,

            /// <summary>
            /// Total bytes sent since last frame
            /// </summary>
            TX_TOTAL,

            /// <summary>
            /// Total bytes sent from events since last frame
            /// </summary>
            TX_EVENTS,

            /// <summary>
            /// Total bytes sent from the client's input since last frame
            /// </summary>
            TX_INPUT
        };

        /// <summary>
        /// Internal interface for logging counter updates
        /// </summary>
        /// <param name="counter"></param>
        /// <param name="amount"></param>
        public static void Add(CounterType counter, ulong amount)
        {
            // Locked because counters can be added from other threads. Addition is unchecked, so a
            // counter past ulong.MaxValue wraps around.
            lock (m_counters)
            {
                if (!m_counters.ContainsKey(counter))
                {
                    m_counters[counter] = amount;
                }
                else
                {
                    m_counters[counter] += amount;
                }
            }
        }

        /// <summary>
        /// Get the value of the given counter
        /// </summary>
        /// <param name="counter">The counter value to display</param>
        /// <returns>Returns the bytes sent/received since last frame for the given counter type.</returns>
        public static ulong Get(CounterType counter)
        {
            lock (m_counters)
            {
                // A counter with nothing added since the last Clear reads as 0.
                ulong value = 0;
                m_counters.TryGetValue(counter, out value);
                return value;
            }
        }

        /// <summary>
        /// Clears all counters
        /// </summary>
        public static void Clear()
        {
            lock (m_counters)
            {
                // Removes every key, so each counter reads 0 until its next Add.
                m_counters.Clear();
            }
        }

        #region Fields

        /// <summary>
        /// Map of counter type to byte count
        /// </summary>
        private static Dictionary<CounterType, ulong> m_counters = new Dictionary<CounterType, ulong>();
        #endregion

    }
}
