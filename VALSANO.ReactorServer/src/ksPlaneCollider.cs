/*
 * Builds a plane collider whose native shape is turned an extra 90 degrees about the forward axis
 * beyond the script rotation. On scaling, only the offset changes, because plane geometry has no
 * size to rebuild.
 */
namespace VALSANO.Reactor.Server {
    [ksNoUnityProxy]
    public sealed class ksPlaneCollider : ksShapeCollider {
        public ksPlaneCollider() {
            PhysX.pxPhysics.CheckEnabled(GetType());
            PhysXShape = new PhysX.pxShape(new PhysX.pxPlane(), ScaledOffset, AxisRotation);
        }

        public ksPlaneCollider(PhysX.pxPlane plane) {
            PhysX.pxPhysics.CheckEnabled(GetType());
            PhysXShape = new PhysX.pxShape(plane, ScaledOffset, AxisRotation);
        }

        protected sealed override void ScaleGeometry() {
            PhysXShape.Position = ScaledOffset;
        }

        private ksQuaternion AxisRotation {
            // With an identity script rotation the shape still gets this quarter turn, so
            // m_rotation and the shape's rotation always differ by it.
            get { return m_rotation * ksQuaternion.FromAxisAngle(ksVector3.Forward, 90f); }
        }

        public override ksQuaternion Rotation {
            set {
                m_rotation = value;
                PhysXShape.Rotation = AxisRotation;
            }
        }

        public override ksServerEntityScript Clone() {
            return new ksPlaneCollider((PhysX.pxPlane)PhysXShape.Geometry);
        }
    }
}
