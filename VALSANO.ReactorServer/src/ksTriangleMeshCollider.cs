/*
 * Makes a collider around triangle mesh data. The mesh data and scale are kept apart so the
 * geometry can be rebuilt whenever either changes, and the starting scale comes from the mesh
 * passed in.
 */
namespace VALSANO.Reactor.Server {
    [UnityProxy("MeshCollider", false)]
    public sealed class ksTriangleMeshCollider : ksShapeCollider {
        PhysX.pxTriangleMeshData m_triangleMeshData;

        public ksTriangleMeshCollider(PhysX.pxTriangleMesh triangleMesh) {
            PhysX.pxPhysics.CheckEnabled(GetType());

            // m_scale must be set before the shape is built, because ScaledOffset reads it.
            m_scale = triangleMesh.Scale;
            m_triangleMeshData = triangleMesh.TriangleMeshData;
            PhysXShape = new PhysX.pxShape(triangleMesh, ScaledOffset, m_rotation);
        }

        public PhysX.pxTriangleMeshData MeshData {
            get { return m_triangleMeshData; }
            set {
                // Null is refused with a warning, and reassigning the same data does not rebuild
                // the geometry.
                if(value == null)
                    ksLog.Warning(this, "Cannot set triangle mesh data to null.");
                else if(m_triangleMeshData != value) {
                    m_triangleMeshData = value;
                    PhysXShape.Geometry = new PhysX.pxTriangleMesh(m_triangleMeshData, m_scale);
                }
            }
        }

        protected sealed override void ScaleGeometry() {
            PhysXShape.Geometry = new PhysX.pxTriangleMesh(m_triangleMeshData, m_scale);
            PhysXShape.Position = ScaledOffset;
        }

        protected override ksCollider ConstructClone() {
            // The clone is built from the current geometry, so it keeps the current mesh data and
            // scale.
            return new ksTriangleMeshCollider((PhysX.pxTriangleMesh)PhysXShape.Geometry);
        }
    }
}
