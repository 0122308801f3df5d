using System;          // Flags

namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// Defines a read-only class to track the position, rotation, and scale of
    /// 3d objects. The scale, rotation, and translation can be accessed directly
    /// but cannot be written to.
    /// </summary>
    public class ksReadOnlyTransformState : ksIReadOnlyTransform
    {
        /// <summary>
        /// Flags for tracking which parts of the data has been changed.
        /// </summary>
        [Flags]
        public enum DirtyFlag : byte
        {
            /// <summary>
            /// Indicates no values were changed.
            /// </summary>
            NONE =        0,

            /// <summary>
            /// Indicates the position was changed.
            /// </summary>
            POSITION =    1 << 0,

            /// <summary>
            /// Indicates the rotation was changed.
            /// </summary>
            ROTATION =    1 << 1,
            
            /// <summary>
            /// Indicates the scale was changed.
            /// </summary>
            SCALE =       1 << 2
        }

        /// <summary>
        /// Fields are protected so the writable subclass can set them and mark flags without going
        /// through read-only properties.
        /// </summary>
        protected ksVector3 m_position = ksVector3.Zero;
        /// <summary>
        /// Returns the current world-space position of the object.
        /// </summary>
        public ksVector3 Position { get { return m_position; } }

        /// <summary>
        /// Defaults describe an untransformed object: origin, identity rotation and unit scale.
        /// </summary>
        protected ksQuaternion m_rotation = ksQuaternion.Identity;
        /// <summary>
        /// Returns the current world-space rotation of the object.
        /// </summary>
        public ksQuaternion Rotation { get { return m_rotation; } }

        protected ksVector3 m_scale = ksVector3.One;
        /// <summary>
        /// Returns the current local scale of the object.
        /// </summary>
        public ksVector3 Scale { get { return m_scale; } }

        /// <summary>
        /// DirtyFlags is an enum value type, so callers always receive a copy.
        /// </summary>
        protected DirtyFlag m_flags;
        /// <summary>
        /// Returns a copy of the dirty flags, indicating which parts of the transform
        /// were modified by the simulation.
        /// </summary>
        public DirtyFlag DirtyFlags { get { return m_flags; } }

        /// <summary>
        /// Checks to see if a flag is marked in this read-only object.
        /// </summary>
        /// <param name="flag">The flag to test.</param>
        /// <returns>True if dirty.</returns>
        public bool IsDirty(DirtyFlag flag) { return (m_flags & flag) != 0; }
    }
}
