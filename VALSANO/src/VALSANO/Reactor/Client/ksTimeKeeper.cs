using System.Collections.Generic;
using System;

namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// Used to keep the client's timing in agreement with the server.
    /// Should this class detect that the client and server times are out of sync,
    /// it is able to speed up and slow down the client's delta time to bring the client
    /// an the server back in sync.
    /// </summary>
    public class ksTimeKeeper : ksITimeAdjuster
    {
        /// <summary>
        /// Structure used to keep track of the frames received from the server.
        /// </summary>
        private struct Frame
        {
            /// <summary>
            /// The time elapsed during this frame.
            /// </summary>
            public float DeltaTime;

            /// <summary>
            /// The syncronization number of this frame.
            /// </summary>
            public UInt64 Num;

            /// <summary>
            /// DeltaTime is the length of this server frame; Num is its synchronization number.
            /// </summary>
            public Frame(float deltaTime, UInt64 num)
            {
                DeltaTime = deltaTime;
                Num = num;
            }
        }

        private float m_minAdjustmentDuration = 0.5f;
        /// <summary>
        /// The minimum duration of the burst or slowdown of the delta time.
        /// </summary>
        public float MinAdjustmentDuration
        {
            get { return m_minAdjustmentDuration; }
            set { m_minAdjustmentDuration = value; }
        }

        private float m_drift;
        /// <summary>
        /// Get's the calculated drift between the client and the server.
        /// </summary>
        public float Drift
        {
            get { return m_drift; }
            internal set { m_drift = value; }
        }

        private float m_driftThreshold = 0.025f;
        /// <summary>
        /// Amount of drift that must be exceeded in order to trigger some drift prevention.
        /// </summary>
        public float DriftThreshold
        {
            get { return m_driftThreshold; }
            set { m_driftThreshold = value; }
        }

        private int m_numDriftExceeds = 15;
        /// <summary>
        /// The desired number of consecutive frames to exceed the drift threshold.
        /// </summary>
        public int NumDriftExceeds
        {
            get { return m_numDriftExceeds; }
            set { m_numDriftExceeds = value; }
        }

        private float m_maxDrift = 0.25f;
        /// <summary>
        /// The maximum drift, that when exceeded, causes immediate drift correction.
        /// </summary>
        public float MaxDrift
        {
            get { return m_maxDrift; }
            set { m_maxDrift = value; }
        }

        private float m_targetLatency;
        /// <summary>
        /// The targeted latency.
        /// </summary>
        public float TargetLatency
        {
            get { return m_targetLatency; }
            set
            {
                // Changing the target shifts the drift by the same amount, so the correction logic
                // steers toward the new latency; e.g. raising it by 0.05 adds 0.05 to drift.
                float d = value - m_targetLatency;
                m_targetLatency = value;
                m_drift += d;
            }
        }

        private bool m_extrapolating;
        /// <summary>
        /// Indicates that the client is running ahead of the server. This means we
        /// must extrapolate physics until we receive a frame from the server to
        /// resync with it.
        /// </summary>
        public bool Extrapolating { get { return m_extrapolating; } }

        /// <summary>
        /// The synchronization number of the next queued frame, or maxint if extrapolating.
        /// </summary>
        public UInt64 FrameNum
        {
            get
            {
                // MaxValue signals that no server frame is current, either because none is queued
                // or the client is extrapolating.
                if (m_frames.Count == 0 || m_extrapolating)
                    return UInt64.MaxValue;
                return m_frames.Peek().Num;
            }
        }

        private float m_timeOffset;
        /// <summary>
        /// How far along we are through the current client frame.
        /// </summary>
        public float TimeOffset { get { return m_timeOffset; } }

        private UInt64 m_lastFrameNum = 0;
        /// <summary>
        /// Tracks the recent synchronization number of the peeked frame.
        /// </summary>
        public UInt64 LastFrameNum { get { return m_lastFrameNum; } }

        private float m_lastTimeOffset;
        /// <summary>
        /// Tracks the recent TimeOffset variable.
        /// </summary>
        public float LastTimeOffset { get { return m_lastTimeOffset; } }

        private float m_timeCorrection;
        /// <summary>
        /// Tracks the amount of correction that will be applied to the next
        /// call of OnClientFrame.
        /// </summary>
        public float TimeCorrection { get { return m_timeCorrection; } }

        private float m_lastDrift;
        private float m_lastLastDrift;
        private int m_exceedCount;
        private bool m_firstAdjustment = true;
        private bool m_firstServerFrame;
        private bool m_serverFrameLast;

        /// <summary>
        /// Frames received from the server but not yet consumed by client time.
        /// </summary>
        private Queue<Frame> m_frames = new Queue<Frame>();
        private float m_adjustmentDuration;
        private float m_adjustmentTimer;

        /// <summary>
        /// Initializes the object for use.
        /// </summary>
        public void Initialize()
        {
            // Drift starts at the target latency, so the client initially aims to stay that far
            // behind the server.
            m_drift = m_targetLatency;
            m_lastDrift = 0;
            m_lastLastDrift = 0;
            m_exceedCount = 0;
            m_timeOffset = 0;
            m_firstAdjustment = true;
            m_firstServerFrame = true;
            m_serverFrameLast = false;
            m_extrapolating = false;
            m_timeCorrection = 0;
            m_adjustmentDuration = 0;
            m_adjustmentTimer = 0;
            m_frames.Clear();
        }

        /// <summary>
        /// Called just before the battle physics are about to update.
        /// </summary>
        /// <param name="unscaledDeltaTime">The time elapsed since the last server frame.</param>
        /// <param name="frameNum">The current synchornization number of the server.</param>
        public void OnServerUpdate(float unscaledDeltaTime, UInt64 frameNum)
        {
            // The first server frame only establishes a starting point and is neither queued nor
            // counted toward drift.
            if (m_firstServerFrame)
            {
                m_firstServerFrame = false;
                return;
            }

            m_frames.Enqueue(new Frame(unscaledDeltaTime, frameNum));

            UpdateExceedCount();

            // A correction is checked on the first server update after a client update, with
            // direction +1.
            if (!m_serverFrameLast)
            {
                CheckTimeCorrection(1);
            }

            m_serverFrameLast = true;
            // Server time reduces drift and client time increases it, so positive drift means the
            // client is ahead.
            m_drift -= unscaledDeltaTime;
        }

        /// <summary>
        /// Called by local physics simulation each frame. Provides an oppotunity
        /// to adjust the deltaTime based on the drift.
        /// </summary>
        /// <param name="deltaTime">The deltaTime the physics would otherwise use.</param>
        /// <param name="unscaledDeltaTime">The delta time without the time scale.</param>
        /// <returns>The client's adjusted delta time.</returns>
        public float OnClientUpdate(float deltaTime, float unscaledDeltaTime)
        {
            if (m_firstServerFrame)
                return deltaTime;
            // The first client update after a server update checks corrections with direction -1.
            if (m_serverFrameLast)
                CheckTimeCorrection(-1);
            m_serverFrameLast = false;

            deltaTime = AdjustDeltaTime(deltaTime);

            m_drift += deltaTime;

            // If we are extrapolating and a server frame has arrived since, resync with it first.
            if (m_extrapolating && m_frames.Count > 0)
            {
                // A zero advance consumes nothing but clears the extrapolating flag, so FrameNum
                // reports the newly arrived frame.
                Advance(0);
            }

            // Advance the current tick
            m_lastTimeOffset = m_timeOffset;
            // The previous offset and frame number are kept so callers can compare the state
            // before and after this advance.
            m_lastFrameNum = FrameNum;
            Advance(deltaTime);
            return deltaTime;
        }

        /// <summary>
        /// Called at the start of a server frame to detect drift between the client and the server.
        /// If it is determined that the client and server are not staying in sync, this function
        /// sets up corrective measures.
        /// </summary>
        internal void UpdateExceedCount()
        {
            // The count grows positive for consecutive frames ahead and negative for consecutive
            // frames behind; a change of side restarts it at plus or minus one.
            if (m_drift >= m_driftThreshold)
                m_exceedCount = Math.Max(m_exceedCount + 1, 1);
            else if (m_drift <= -m_driftThreshold)
                m_exceedCount = Math.Min(m_exceedCount - 1, -1);
            else m_exceedCount = 0; // Reset to 0 so that multiple large adjustments cannot be made in quick succession

            // The two most recent drifts let CheckTimeCorrection see whether the drift is still
            // growing.
            m_lastLastDrift = m_lastDrift;
            m_lastDrift = m_drift;
        }

        /// <summary>
        /// Advances the local time by the given amount of time.
        /// </summary>
        internal void Advance(float deltaTime)
        {
            m_timeOffset += deltaTime;

            if (m_frames.Count > 0)
            {
                m_extrapolating = false;
                // Leftover time carries into the next frame; e.g. offset 0.05 against a 0.033
                // frame dequeues it and advances 0.017 into the next.
                if (m_timeOffset >= m_frames.Peek().DeltaTime)
                {
                    // We have lapsed beyond the boundry of this frame, so it is time to come up and
                    // simulate the next server frame.
                    
                    Frame front = m_frames.Dequeue();

                    m_timeOffset = m_timeOffset - front.DeltaTime;                       // Adjust for time remaing in this time frame

                    deltaTime = m_timeOffset;
                    m_timeOffset = 0;

                    // Recursion continues until the remaining time fits in a frame or the queue
                    // empties, which sets extrapolating.
                    Advance(deltaTime); // Advance again with the remaining time, which may
                                        // reach another boundry and move on to the next server frame.
                }
            }
            else
            {
                // No server frame received since previous, may need to extrapolate.
                m_extrapolating = true;
            }
        }

        /// <summary>
        /// Gets the time adjust value at the given interpolation coefficient.
        /// </summary>
        /// <param name="time">The amount of time that has elapsed since the adjustment started.</param>
        /// <returns>The amount of time that has been adjusted.</returns>
        internal float GetAdjustment(float time)
        {
            if (time >= m_adjustmentDuration)
                return m_timeCorrection;
            // A half-cosine ease: 0 at time 0, the full correction at the duration, half of it at
            // the midpoint; e.g. a 0.2 correction gives 0.1 halfway.
            return (1.0f - (float)Math.Cos(time * Math.PI / m_adjustmentDuration)) * 0.5f * m_timeCorrection;
        }

        /// <summary>
        /// Adjusts the delta time by track the drift correction if correction
        /// should be applied.
        /// </summary>
        /// <returns>The new delta time.</returns>
        internal float AdjustDeltaTime(float deltaTime)
        {
            // No correction in progress leaves the time untouched.
            if (m_timeCorrection == 0)
                return deltaTime;

            // The step applied is the difference of the curve over this frame, so the steps sum to
            // the whole correction.
            float adjustment = GetAdjustment(m_adjustmentTimer + deltaTime) -
                               GetAdjustment(m_adjustmentTimer);

            m_adjustmentTimer += deltaTime;
            // Once the duration is reached the full correction has been applied and the state
            // resets.
            if (m_adjustmentTimer >= m_adjustmentDuration)
            {
                m_adjustmentTimer = 0;
                m_timeCorrection = 0;
            }

            return deltaTime + adjustment;
        }

        /// <summary>
        /// Initializes the time correction value. This must be called before the adjustment
        /// begins.
        /// </summary>
        /// <param name="timeCorrection">The total amount of time to correct.</param>
        internal void InitTimeCorrection(float timeCorrection)
        {
            m_timeCorrection = timeCorrection;
            m_adjustmentTimer = 0;
            // The correction is spread over at least twice its size in seconds; e.g. 0.4 seconds
            // of correction takes 0.8 seconds, and 0.1 takes the minimum 0.5.
            m_adjustmentDuration = Math.Max(m_minAdjustmentDuration, Math.Abs(m_timeCorrection) * 2.0f);
        }

        /// <summary>
        /// Checks to see if the time correction should take place and initializes it if necessary.
        /// </summary>
        /// <param name="adjustmentDirection">-1, 0, or +1 depending on if we are currently speeding up
        /// the encoder or slowing it down.</param>
        /// <returns>True if a time correction was started.</returns>
        internal bool CheckTimeCorrection(int adjustmentDirection)
        {
            // Before the first correction any drift counts as beyond the maximum, so the very
            // first check always snaps drift back.
            float maxDrift = m_firstAdjustment ? 0.0f : m_maxDrift;

            // Need to check if the drift catches back up. If so, we shouldn't make any correction.
            if ((m_lastDrift < -maxDrift && adjustmentDirection >= 0) ||
                (m_lastDrift > maxDrift && adjustmentDirection <= 0))
            {
                m_firstAdjustment = false;
                m_timeCorrection = -m_lastDrift; // Because we're at max drift, this will bring it between 0...maxDrift
                m_adjustmentTimer = 0;
                m_adjustmentDuration = 0.1f;
                return true;
            }

            // A gradual correction requires a run of threshold exceedances, drift still growing
            // away from zero, and no correction already running.
            if (((m_exceedCount >= m_numDriftExceeds && m_lastDrift > m_lastLastDrift && adjustmentDirection <= 0) ||
                 (m_exceedCount <= -m_numDriftExceeds && m_lastDrift < m_lastLastDrift && adjustmentDirection >= 0)) &&
                 m_timeCorrection == 0)
            {
                InitTimeCorrection(-m_lastDrift);

                return true;
            }

            return false;
        }
    }
}
