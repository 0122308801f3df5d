namespace VALSANO.Reactor.Server
{
    using VALSANO.Reactor.Server.PhysX;
    using System;

    /// <summary>
    /// Proxies Unity's CapsuleCollider. Height includes both caps; the engine capsule takes a
    /// radius plus a half height that excludes the caps.
    /// </summary>
    [UnityProxy("CapsuleCollider", false)]
    public sealed class ksCapsuleCollider : ksShapeCollider
    {
        /// <summary>
        /// The sides/faces of a capsule that can face an axis.
        /// </summary>
        public enum Axis : byte
        {
            X,
            Y,
            Z
        }

        /// <summary> The radius of this capsule before any scaling applied. </summary>
        private float m_radius = 0.5f;
        /// <summary> The full height of this capsule before any scaling applied. </summary>
        private float m_height = 2f;
        /// <summary> The axis of the capsule the radial cap points towards on the shape. </summary>
        private Axis m_direction = Axis.Y;

        /// <summary>
        /// Initializes the physical representation of this shape as follows: <see cref="Radius"/> = 0.5, <see cref="Height"/> = 2,
        /// and <see cref="Direction"/> = Axis.Y.
        /// </summary>
        public ksCapsuleCollider()
        {
            pxPhysics.CheckEnabled(GetType());
            // For the defaults, the half height is 2 × 0.5 − 0.5 = 0.5. A height below twice the
            // radius gives a negative half height.
            PhysXShape = new pxShape(new pxCapsule(m_radius, (m_height * 0.5f) - m_radius, (pxCapsule.Axis)m_direction),
                ScaledOffset, AxisRotation, null, false);
        }

        /// <summary>
        /// Initializes the physical representation of this shape as the given <paramref name="capsule"/>.
        /// </summary>
        public ksCapsuleCollider(pxCapsule capsule)
        {
            pxPhysics.CheckEnabled(GetType());
            m_radius = capsule.Radius;
            // The inverse of the conversion above: a half height of 0.5 and a radius of 0.5 give a
            // height of 2.
            m_height = (capsule.HalfHeight + m_radius) * 2f;
            m_direction = (Axis)capsule.Direction;
            PhysXShape = new pxShape(capsule, ScaledOffset, AxisRotation, null, false);
        }

        /// <summary>
        /// Returns or sets the radius of this capsule prior to any <see cref="ksBaseTransform.Scale"/> operation. To get the
        /// scaled radius of this capsule, see <see cref="ScaledRadius"/>.
        /// </summary>
        public float Radius
        {
            get { return m_radius; }
            set
            {
                if (m_radius != Math.Abs(value))
                {
                    m_radius = Math.Abs(value);
                    float scaledRadius = ScaledRadius;
                    PhysXShape.Geometry = new pxCapsule(scaledRadius, (ScaledHeight * 0.5f) - scaledRadius, (pxCapsule.Axis)m_direction);
                    MarkMassPropertiesDirty();
                }
            }
        }

        /// <summary>
        /// Returns the scaled-radius of this capsule including <see cref="ksBaseTransform.Scale"/>.
        /// </summary>
        public float ScaledRadius
        {
            get
            {
                // The radius follows the larger scale of the two axes across the capsule, so the
                // round cross-section covers the scaled shape. For example, direction Y with scale
                // (2, 1, 3) gives a radius of 0.5 × 3 = 1.5.
                return m_direction switch
                {
                    Axis.X => m_radius * Math.Max(m_scale.Y, m_scale.Z),
                    Axis.Z => m_radius * Math.Max(m_scale.X, m_scale.Y),
                    _ => m_radius * Math.Max(m_scale.X, m_scale.Z)
                };
            }
        }

        /// <summary>
        /// Returns or sets the height of this capsule prior to any <see cref="ksBaseTransform.Scale"/> operation. To get the
        /// scaled height of this capsule, see <see cref="ScaledHeight"/>.
        /// </summary>
        public float Height
        {
            get { return m_height; }
            set
            {
                if (m_height != Math.Abs(value))
                {
                    m_height = Math.Abs(value);
                    float scaledRadius = ScaledRadius;
                    PhysXShape.Geometry = new pxCapsule(scaledRadius, (ScaledHeight * 0.5f) - scaledRadius, (pxCapsule.Axis)m_direction);
                    MarkMassPropertiesDirty();
                }
            }
        }

        /// <summary>
        /// Returns the scaled height of this capsule including <see cref="ksBaseTransform.Scale"/>.
        /// </summary>
        public float ScaledHeight
        {
            get
            {
                return m_direction switch
                {
                    Axis.X => m_height * m_scale.X,
                    Axis.Z => m_height * m_scale.Z,
                    _ => m_height * m_scale.Y
                };
            }
        }

        /// <summary>
        /// Returns or sets the axis on the capsule that has the cap shape of the capsule.
        /// </summary>
        public Axis Direction
        {
            get { return m_direction; }
            set
            {
                if (value != m_direction)
                {
                    m_direction = value;
                    float scaledRadius = ScaledRadius;
                    PhysXShape.Geometry = new pxCapsule(scaledRadius, (ScaledHeight * 0.5f) - scaledRadius, (pxCapsule.Axis)m_direction);
                    // Changing the axis changes the alignment rotation, so the rotation must be
                    // re-applied along with the geometry.
                    PhysXShape.Rotation = AxisRotation;
                    MarkMassPropertiesDirty();
                }
            }
        }

        /// <summary>
        /// Builds the geometry of the shape.
        /// </summary>
        protected sealed override void ScaleGeometry()
        {
            float scaledRadius = ScaledRadius;
            PhysXShape.Geometry = new pxCapsule(scaledRadius, (ScaledHeight * 0.5f) - scaledRadius, (pxCapsule.Axis)m_direction);
            PhysXShape.Position = ScaledOffset;
        }

        /// <summary>
        /// Returns an additional rotation to apply to the base orientation <see cref="Rotation"/> that orients the shape based
        /// on the <see cref="Direction"/> the cap should face.
        /// </summary>
        public ksQuaternion AxisRotation
        {
            get
            {
                // The X axis needs no extra rotation; the Y and Z axes add a fixed alignment
                // rotation after the user rotation.
                return m_direction switch
                {
                    Axis.X => m_rotation,
                    Axis.Z => m_rotation * pxCapsule.ALIGN_TO_Z_AXIS,
                    _ => m_rotation * pxCapsule.ALIGN_TO_Y_AXIS
                };
            }
        }

        /// <summary>
        /// Sets the orientation <see cref="Rotation"/> of this shape.
        /// </summary>
        public override ksQuaternion Rotation
        {
            set
            {
                m_rotation = value;
                PhysXShape.Rotation = AxisRotation;
                MarkMassPropertiesDirty();
            }
        }

        public override ksServerEntityScript Clone()
        {
            var clone = (ksCapsuleCollider)base.Clone();
            clone.Radius = Radius;
            clone.Height = Height;
            // Direction is copied last; its setter rebuilds the geometry from the radius and
            // height already copied.
            clone.Direction = Direction;
            return clone;
        }
    }
}
