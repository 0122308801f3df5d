using VALSANO.Reactor.Server.PhysX;


namespace VALSANO.Reactor.Server
{
    [UnityProxy("MeshCollider", false)]
    public sealed class ksConvexMeshCollider : ksShapeCollider
    {
        private pxConvexMeshData m_convexMeshData;

        public ksConvexMeshCollider(pxConvexMesh convexMesh)
        {
            // Construction fails early when PhysX is not enabled for this type.
            pxPhysics.CheckEnabled(GetType());
            // The scale is taken from the mesh, so a later UpdateScale rebuilds only when the
            // transform scale differs from it.
            m_scale = convexMesh.Scale;
            m_convexMeshData = convexMesh.ConvexMeshData;
            PhysXShape = new pxShape(convexMesh, ScaledOffset, m_rotation, null, false);
        }

        /// <summary>
        /// gets or sets the pxConvexMeshData used to construct the convex mesh geometry (note: changing the level of detail
        /// for the convex mesh geometry will require changing the convex mesh data itself. setting the same geometry but with a new scale
        /// can simply be altered in the Scale property).
        /// </summary>
        /// <remarks>
        /// If you remove the collider from the entity, you should no longer use the returned pxConvexMesh - doing so will result in undefined
        /// behaviour for this ksConvexMeshCollider and potentially other instances of the convex mesh itself.
        /// The convex mesh returned by PhysXConvexMesh is in use by the internal pxShape owned by this ksConvexMeshCollider, and as such you may
        /// queury its properties, but destroying it may yield undefined behaviour for the ksConvexMeshCollider.
        /// Setting PhysXConvexMesh will overwrite any shape, bounds, and contact offset from the prior pxConvexMesh, we recommend either abandoning
        /// the instance of this ksConvexMeshCollider if the llevel of detail has changed significantly from the prior for the desired effect, or
        /// constructing a new pxConvexMeshData object requesting the desired level of detail and settings it yourself from the pxConvexMeshData owned
        /// by this collider.
        /// </remarks>
        public pxConvexMeshData PhysXMeshData
        {
            get { return m_convexMeshData; }
            set
            {
                if (value == null)
                {
                    ksLog.Warning(this, "Cannot set convex mesh data to null.");
                    return;
                }
                if (m_convexMeshData != value)
                {
                    m_convexMeshData = value;
                    // A new geometry is built with the current scale. The mass properties are then
                    // marked for recomputation because the shape has changed.
                    PhysXShape.Geometry = new pxConvexMesh(m_convexMeshData, m_scale);
                    MarkMassPropertiesDirty();
                }
            }
        }

        /// <summary>
        /// called to modify geometry based on new scale.
        /// </summary>
        protected sealed override void ScaleGeometry()
        {
            // The geometry must be rebuilt to apply a new scale. The shape position also scales
            // with the offset.
            PhysXShape.Geometry = new pxConvexMesh(m_convexMeshData, m_scale);
            PhysXShape.Position = ScaledOffset;
        }

        /// <summary>
        /// Constructs a clone of this ksConvexMeshCollider.
        /// </summary>
        protected override ksCollider ConstructClone()
        {
            // The clone is built from the current geometry, so it gets the same mesh data and
            // scale.
            return new ksConvexMeshCollider((pxConvexMesh)PhysXShape.Geometry);
        }
    }
}
