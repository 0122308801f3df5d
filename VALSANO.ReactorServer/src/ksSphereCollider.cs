/*
 * Makes a sphere collider whose native radius is the stored radius times the largest scale
 * component, so non-uniform scale still gives a sphere. Changing the radius or the scale replaces
 * the geometry and moves the shape to the scaled offset.
 */
namespace VALSANO.Reactor.Server {
    [UnityProxy("SphereCollider", false)]
    public sealed class ksSphereCollider : ksShapeCollider {
        float m_radius = 0.5f;

        public ksSphereCollider(float radius = 0.5f) {
            PhysX.pxPhysics.CheckEnabled(GetType());

            m_radius = radius;
            PhysXShape = new PhysX.pxShape(new PhysX.pxSphere(radius), ScaledOffset, m_rotation);
        }

        public ksSphereCollider(PhysX.pxSphere sphere) {
            PhysX.pxPhysics.CheckEnabled(GetType());

            m_radius = sphere.Radius;
            PhysXShape = new PhysX.pxShape(sphere, ScaledOffset, m_rotation);
        }

        public float Radius {
            get { return m_radius; }
            set {
                if(m_radius != value) {
                    m_radius = value;
                    // Native geometry is replaced, not edited, and is built from the scaled
                    // radius.
                    PhysXShape.Geometry = new PhysX.pxSphere(ScaledRadius);
                    MarkMassPropertiesDirty();
                }
            }
        }

        public float ScaledRadius {
            // With scale (1, 3, 2), a radius of 0.5 becomes 1.5.
            get { return m_radius * m_scale.MaxValue(true); }
        }

        protected sealed override void ScaleGeometry() {
            PhysXShape.Geometry = new PhysX.pxSphere(ScaledRadius);
            PhysXShape.Position = ScaledOffset;
        }

        protected override ksCollider ConstructClone() {
            // The clone starts from the unscaled radius and is rescaled when it attaches.
            return new ksSphereCollider(Radius);
        }
    }
}
