namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// Defines a class to hold and control access to a few key parameters of
    /// a 3D object's transform. This class attempts to solve synchronization
    /// access issues when using the readers and writers of ksIReadOnlyTransform
    /// and ksITransform across multiple threads.
    /// 
    /// The idea is that during physics simulation updates, start by calling
    /// the ClearFlags function before doing any updates if you wish to track
    /// and control which aspects of the transform state this class control were
    /// written to in the simulation. The state of the object before, during, and
    /// after simulation should thus always remain deterministic and have no dependency
    /// on time. Only after the simulation updates are complete should the dirty
    /// values of this object be read.
    /// </summary>
    public class ksTransformState : ksReadOnlyTransformState
    {
        /// <summary>
        /// Sets or returns the current world-space position of the object.
        /// </summary>
        new public ksVector3 Position
        {
            get { return m_position; }
            // Each setter marks its part dirty, even when the new value equals the old one.
            set { m_position = value; SetFlag(DirtyFlag.POSITION); }
        }

        /// <summary>
        /// Sets or returns the current world-space rotation of the object.
        /// Note that it is the caller's responsibility to ensure that the quaternion is normalized.
        /// </summary>
        new public ksQuaternion Rotation
        {
            get { return m_rotation; }
            // The value is stored as given; nothing here normalizes it.
            set { m_rotation = value; SetFlag(DirtyFlag.ROTATION); }
        }

        /// <summary>
        /// Sets or returns the scale of the object.
        /// </summary>
        new public ksVector3 Scale
        {
            get { return m_scale; }
            set { m_scale = value; SetFlag(DirtyFlag.SCALE); }
        }

        /// <summary>
        /// Marks the given parts of the transform as changed.
        /// </summary>
        /// <param name="flag">The flags to set.</param>
        internal void SetFlag(DirtyFlag flag) { m_flags |= flag; }

        /// <summary>
        /// Clears all the dirty flags on this object.
        /// </summary>
        internal void ClearFlags() { m_flags = DirtyFlag.NONE; }
    }
}
