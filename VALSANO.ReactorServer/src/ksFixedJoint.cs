/*
 * Turns the base joint's stored anchors, axis rotations, break limits, mass scales and flags into
 * a PhysX fixed joint whenever ksJoint needs one created.
 */
using VALSANO.Reactor.Server.PhysX;

namespace VALSANO.Reactor.Server
{
    /// <summary>
    /// Docs: http://docs.unity3d.com/ScriptReference/FixedJoint-class.html
    /// </summary>
    [UnityProxy("FixedJoint", false)]
    public sealed class ksFixedJoint : ksJoint
    {
        protected override void CreateJoint()
        {
            // A null connected body passes null, so the second frame is in world space.
            m_joint = new pxFixedJoint(m_localBody.PhysXRigidBody, m_localAnchor, m_localAxisRotation,
                m_connectedBody != null ? m_connectedBody.PhysXRigidBody : null, m_connectedAnchor, m_connectedAxisRotation);
            m_joint.SetBreakForce(BreakForce, BreakTorque);
            // The joint takes inverse scales: MassScale 2 gives 0.5.
            m_joint.InvMassScale0 = 1F / m_localMassScale;
            m_joint.InvMassScale1 = 1F / m_connectedMassScale;
            // The flag disables, so EnablePreprocessing is negated.
            m_joint.SetConstraintFlag(pxConstraintFlags.DISABLE_PREPROCESSING, !EnablePreprocessing);
            m_joint.SetConstraintFlag(pxConstraintFlags.COLLISION_ENABLED, EnableCollision);
            m_joint.SetConstraintFlag(pxConstraintFlags.VISUALIZATION, true);
            m_joint.UserData = this;
        }
    }
}
