namespace VALSANO.Reactor.Server
{
  /// <summary>
  /// Server-side time holding the real tick delta and a countdown to the next timeline sync.
  /// </summary>
  public class ksServerTime : ksTime
  {
    #region Class Members
    private static ksServerTime m_zero = null;
    private float m_realDelta = 0.0f;
    private uint m_framesUntilSync = 0;
    #endregion Class Members

    #region Static Properties
    /// <summary>
    /// Returns a singleton time object that represents time at zero for general purpose use.
    /// Useful when you want a time but don't care about the value (use this address when you know the value is 0).
    /// </summary>
    public static ksServerTime Zero
    {
      get
      {
        // Created lazily on first access with no locking; callers share this one object, so it
        // must not be changed.
        if (m_zero == null) m_zero = new ksServerTime();
        return m_zero;
      }
    }
    #endregion Static Properties

    #region Class Properties
    /// <summary>
    /// The actual Delta value from the last iteration of the tick loop.
    /// </summary>
    public float RealDelta
    {
      get
      {
        return m_realDelta;
      }
      internal set
      {
        m_realDelta = value;
      }
    }

    /// <summary>
    /// Returns the number of frames until the timeline is automatically synchronized.
    /// </summary>
    public uint FramesUntilSync
    {
      get
      {
        return m_framesUntilSync;
      }
      internal set
      {
        m_framesUntilSync = value;
      }
    }

    public float TimeScale
    {
      get
      {
        return m_timeScale;
      }
      set
      {
        // Negative values are ignored and the previous scale is kept; zero is accepted.
        if (value >= 0.0f) m_timeScale = value;
      }
    }
    #endregion Class Properties
  }
}
