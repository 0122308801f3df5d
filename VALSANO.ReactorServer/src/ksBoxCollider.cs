namespace VALSANO.Reactor.Server
{
    using VALSANO.Reactor.Server.PhysX;

    /// <summary>
    /// Proxies Unity's BoxCollider. Size is stored as full extents; the engine box takes half
    /// extents, scaled.
    /// </summary>
    [UnityProxy("BoxCollider", false)]
    public sealed class ksBoxCollider : ksShapeCollider
    {
        /// <summary> The full-size extents of this box. </summary>
        private ksVector3 m_size = ksVector3.One;

        /// <summary>
        /// Initializes the physical representation of this shape as a 1x1x1 box.
        /// </summary>
        public ksBoxCollider()
        {
            pxPhysics.CheckEnabled(GetType());
            // Built from the unscaled size, because scale is applied later through ScaleGeometry.
            PhysXShape = new pxShape(new pxBox(m_size * 0.5f), ScaledOffset, m_rotation, null, false);
        }

        /// <summary>
        /// Initializes the physical representation of this shape as the given <paramref name="box"/>.
        /// </summary>
        public ksBoxCollider(pxBox box)
        {
            pxPhysics.CheckEnabled(GetType());
            // The engine box stores half extents, so they are doubled: half extents of (1, 2, 3)
            // give a size of (2, 4, 6).
            m_size = box.HalfExtents * 2f;
            PhysXShape = new pxShape(box, ScaledOffset, m_rotation, null, false);
        }

        /// <summary>
        /// Returns or sets the raw full-size extents of this box independent of the <see cref="ksBaseTransform.Scale"/> of this
        /// box. To get the scaled-size of this box, use <see cref="ScaledSize"/>. Each component of the size must be greater than
        /// zero.
        /// </summary>
        public ksVector3 Size
        {
            get { return m_size; }
            set
            {
                // Negative components are stored as their absolute value. The comparison uses the
                // absolute value, so a sign-only change does nothing.
                if (m_size != value.Abs())
                {
                    m_size = value.Abs();
                    PhysXShape.Geometry = new pxBox(ScaledSize * 0.5f);
                    MarkMassPropertiesDirty();
                }
            }
        }

        /// <summary>
        /// Returns the scaled full-size extents of this box, which include scaling from <see cref="ksBaseTransform.Scale"/>.
        /// </summary>
        public ksVector3 ScaledSize
        {
            get { return ksVector3.Scale(m_size, m_scale); }
        }

        protected sealed override void ScaleGeometry()
        {
            PhysXShape.Geometry = new pxBox(ScaledSize * 0.5f);
            PhysXShape.Position = ScaledOffset;
        }

        public override ksServerEntityScript Clone()
        {
            var clone = (ksBoxCollider)base.Clone();
            clone.Size = Size;
            return clone;
        }
    }
}
