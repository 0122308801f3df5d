using VALSANO.Reactor.Server.PhysX;

namespace VALSANO.Reactor.Server
{
    [UnityProxy("TerrainCollider", false)]
    public sealed class ksHeightFieldCollider : ksShapeCollider
    {
        private pxHeightFieldData m_heightFieldData;
        private ksVector3 m_size = ksVector3.One;

        public ksHeightFieldCollider(pxHeightField heightField)
        {
            // The height field's scale becomes Size. The transform scale is multiplied in
            // separately through ScaledSize.
            m_size = heightField.Scale;
            m_heightFieldData = heightField.HeightFieldData;
            // Unlike the convex mesh collider, no PhysX enabled check is made here.
            PhysXShape = new pxShape(heightField, ScaledOffset, m_rotation, null, false);
        }

        /// <summary>
        /// gets or sets the pxHeightField used to construct the convex mesh geometry (note: changing the level of detail
        /// for the height field geometry will require changing the height field data itself. setting the same geometry but with a new size
        /// can simply be altered in the pxHeightField's fields directly).
        /// </summary>
        /// <remarks>
        /// If you remove the collider from the entity, you should no longer use the returned pxHeightField - doing so will result in undefined
        /// behaviour for this ksHeigthFieldCollider and potentially other instances of the height field itself.
        /// The height field returned by PhysXHeightField is in use by the internal pxShape owned by this ksHeightFieldCollider, and as such you may
        /// queury its properties, but destroying it may yield undefined behaviour for the ksHeightFieldCollider.
        /// Setting PhysXHeightField will overwrite any shape, bounds, and contact offset from the prior pxHeightField, we recommend either abandoning
        /// the instance of this ksHeightFieldCollider if the llevel of detail has changed significantly from the prior for the desired effect, or
        /// constructing a new pxHeightFieldData object requesting the desired level of detail and settings it yourself from the pxHeightFiedData owned
        /// by this collider.
        /// </remarks>
        public pxHeightFieldData PhysXHeightData
        {
            get { return m_heightFieldData; }
            set
            {
                if (value == null)
                {
                    ksLog.Warning(this, "Cannot set height data to null.");
                    return;
                }
                if (m_heightFieldData != value)
                {
                    m_heightFieldData = value;
                    // The geometry is rebuilt with ScaledSize so that both Size and the transform
                    // scale still apply.
                    PhysXShape.Geometry = new pxHeightField(m_heightFieldData, ScaledSize);
                }
            }
        }
        
        /// <summary>
        /// A multiplier applied to the underlying pxHeightField when this ksHeightFieldCollider's shape is queried.
        /// </summary>
        public ksVector3 Size
        {
            get { return m_size; }
            set
            {
                // A negative size is stored as its absolute value. A rebuild happens only when the
                // stored value changes.
                if (m_size != value.Abs())
                {
                    m_size = value.Abs();
                    PhysXShape.Geometry = new pxHeightField(m_heightFieldData, ScaledSize);
                }
            }
        }

        /// <summary>
        /// Gets the Size of the height field multiplied by the scale set by the collider's ksTransform, if any.
        /// </summary>
        public ksVector3 ScaledSize { get { return ksVector3.Scale(m_size, m_scale); } }

        /// <summary>
        /// called to modify geometry based on new scale.
        /// </summary>
        protected sealed override void ScaleGeometry()
        {
            // Both the size and the offset depend on the transform scale, so both are refreshed.
            PhysXShape.Geometry = new pxHeightField(m_heightFieldData, ScaledSize);
            PhysXShape.Position = ScaledOffset;
        }

        /// <summary>
        /// Constructs a clone of this ksHeightFieldCollider.
        /// </summary>
        protected override ksCollider ConstructClone()
        {
            // Size is set after construction. It normally equals the scale already read from the
            // geometry.
            return new ksHeightFieldCollider((pxHeightField)PhysXShape.Geometry) { Size = Size };
        }
    }
}
