/*
 * Holds one frame's timing values: unscaled and scaled delta, network time, real time, frame
 * number, and how many frames pass between syncs. Only code in the same assembly can write these
 * values, through internal setters. Delta is derived on each read rather than stored.
 */
namespace VALSANO.Reactor
{
	/// <summary>
	/// Time finds itself in several derivations in PhysX, divided between the networked time and
	/// the run-step time or "Delta Time."
	/// </summary>
	public class ksTime
	{
		#region Static zero-time object for utility
		private static ksTime m_zero;
		public static ksTime Zero
		{
			get
			{
				// Created lazily on first access. Because the setters are internal, outside code
				// cannot change this shared instance.
				if (m_zero == null)
				{
					m_zero = new ksTime();
				}

				return m_zero;
			}
		}
		#endregion

		/// <summary>
		/// Protected, so derived classes can change the scale without the internal setter.
		/// </summary>
		protected float m_timeScale = 1f; // Scales the delta time
		private int m_framesPerSync = 2;

		private float m_unscaledDelta;
		private double m_time;
		private double m_realTime;
		private ulong m_frame;

		/// <summary>
		/// Running state time delta from last run frame, scaled by TimeScale.
		/// </summary>
		public float Delta
		{
			// For example, an unscaled delta of 0.02 with TimeScale 0.5 gives 0.01. TimeScale 0
			// gives 0, while UnscaledDelta keeps its value.
			get { return m_unscaledDelta * m_timeScale; }
		}

		/// <summary>
		/// Running state time delta from last run frame, unscaled.
		/// </summary>
		public float UnscaledDelta
		{
			get { return m_unscaledDelta; }
			internal set { m_unscaledDelta = value; }
		}

		/// <summary>
		/// The time as expressed by the network clock.
		/// </summary>
		public double Time
		{
			get { return m_time; }
			internal set { m_time = value; }
		}

		/// <summary>
		/// Raw real time, provided by ksClock. ksClock class provides corrections for this
		/// value for network latency.
		/// </summary>
		public double RealTime
		{
			get { return m_realTime; }
			internal set { m_realTime = value; }
		}

		/// <summary>
		/// If TimeScale is 0.0f, the game run state freezes; it is temporarily paused.
		/// </summary>
		public float TimeScale
		{
			get { return m_timeScale; }
			internal set { m_timeScale = value; }
		}

		/// <summary>
		/// Read only.
		/// </summary>
		public ulong Frame
		{
			get { return m_frame; }
			internal set { m_frame = value; }
		}

		/// <summary>
		/// Number of run-state frames before forcibly synchronizing Time.
		/// </summary>
		public int FramesPerSync
		{
			get { return m_framesPerSync; }
			internal set { m_framesPerSync = value; }
		}
	}
}
