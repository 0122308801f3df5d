/*
 * Presents a 3D read-only transform as a 2D one on the XY plane: position and scale drop Z, and
 * rotation is the XY angle of the rotated right axis, kept in a cache until the source rotation
 * changes.
 */
namespace VALSANO.Reactor.Client {
    /// <summary>
    /// Provides a wrapped view of an <see cref="ksReadOnlyTransform"/>
    /// restricted to the XY plane.
    /// </summary>
    public class ksReadOnlyTransform2D : ksIReadOnlyTransform2D {

        public ksReadOnlyTransform2D(ksIReadOnlyTransform transform) {
            m_transform = transform;
        }

        public ksVector2 Position {
            get {
                return m_transform.Position.XY;
            }
        }

        public float Rotation {
            get {
                // 57.29578 is 180 divided by pi, so a value of π/2 radians gives 90 degrees.
                return RotationRadians * 57.29578f;
            }
        }

        public float RotationRadians {
            get {
                // Calculate rotation only when necessary
                if (m_lastQuaternion != m_transform.Rotation) {
                    m_lastQuaternion = m_transform.Rotation;

                    // Rotating the right axis by the quaternion gives the facing direction, and
                    // the angle of its XY part is the 2D rotation.
                    ksVector3 dir = ksVector3.Right * m_lastQuaternion;
                    m_rotationRadians = dir.XY.ToRadians();
                }

                return m_rotationRadians;
            }
        }

        public ksVector2 Scale {
            get {
                return m_transform.Scale.XY;
            }
        }

        /// <summary>
        /// Starts at Identity with zero radians, so a source still at Identity is never recomputed
        /// and reports 0.
        /// </summary>
        private ksQuaternion m_lastQuaternion = ksQuaternion.Identity;
        private ksIReadOnlyTransform m_transform;
        private float m_rotationRadians;
    }
}
