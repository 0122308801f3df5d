/*
 * Gives scripts a 3D rigid body: forces, torques and velocities go straight to the native dynamic
 * body, but kinematic motion is held in fields until ApplyKinematicMotion turns it into a
 * kinematic target. Setting either kinematic value puts the body in the shared
 * m_kinematicMotionBodies list once, with m_inKinematicList guarding against duplicates. Each
 * apply uses up the pending values and resets them. Attach and detach keep the entity's player
 * controller linked to this body.
 */
namespace VALSANO.Reactor.Server {
    public class ksRigidBody : ksBaseRigidBody, ksIRigidBody {
        public override void Attached() {
            base.Attached();

            ksPlayerController p = Entity.PlayerController;
            // Links only when not already linked; Detached unlinks only if the controller still
            // points here, so another body's link is never cleared.
            if(p != null && p.RigidBody != this)
                p.RigidBody = this;
        }

        public override void Detached() {
            base.Detached();

            ksPlayerController p = Entity.PlayerController;
            if(p != null && p.RigidBody == this)
                p.RigidBody = null;
        }

        //FORCES
        public void AddForce(ksVector3 force, ksForceMode mode = ksForceMode.Acceleration) {
            if(force == ksVector3.Zero)
                return;

            // For an impulse with AutoSync on, mass properties are rebuilt first so the impulse
            // acts on current mass and inertia.
            if(mode == ksForceMode.Impulse && Physics.AutoSync) BuildMassProperties();
            PhysXRigidBody.AddForce(force, mode, true);
        }
        

        public void AddForceRelative(ksVector3 force, ksForceMode mode = ksForceMode.Acceleration) {
            if(force == ksVector3.Zero || Entity == null || Entity.IsDestroyed) return;

            if(mode == ksForceMode.Impulse && Physics.AutoSync) BuildMassProperties();
            // The force is given in the body's local frame and turned into world space by the
            // entity's current rotation.
            PhysXRigidBody.AddForce(Transform.Rotation * force, mode, true);
        }
        
        
        public void AddTorque(ksVector3 torque, ksForceMode mode = ksForceMode.Acceleration) {
            if(torque == ksVector3.Zero || Entity == null || Entity.IsDestroyed) return;

            if(mode == ksForceMode.Impulse && Physics.AutoSync) BuildMassProperties();
            PhysXRigidBody.AddTorque(torque, mode, true);
        }


        public void AddTorqueRelative(ksVector3 torque, ksForceMode mode = ksForceMode.Acceleration) {
            if(torque == ksVector3.Zero || Entity == null || Entity.IsDestroyed) return;

            if(mode == ksForceMode.Impulse && Physics.AutoSync) BuildMassProperties();
            PhysXRigidBody.AddTorque(Transform.Rotation * torque, mode, true);
        }


        //VELOCITIES
        public ksVector3 Velocity {
            get { return PhysXRigidBody.LinearVelocity; }
            set { PhysXRigidBody.LinearVelocity = value; }
        }

        public ksVector3 AngularVelocity {
            // The native body works in radians per second; this property uses degrees, so setting
            // 180 sends about 3.1416.
            get { return PhysXRigidBody.AngularVelocity * ksMath.RadToDeg; }
            set { PhysXRigidBody.AngularVelocity = value * ksMath.DegToRad; }
        }


        //KINEMATIC MOTION
        ksVector3 m_kinematicMovement = ksVector3.Zero;
        public ksVector3 KinematicMovement {
            get { return m_kinematicMovement; }
            set {
                // On a non-kinematic body the value is dropped with a warning. The list flag stops
                // a second queue entry when movement and rotation are both set before an apply.
                if(IsKinematic) {
                    m_kinematicMovement = value;
                    if(!m_inKinematicList) {
                        m_inKinematicList = true;
                        m_kinematicMotionBodies.Add(this);
                    }
                }else ksLog.Warning(this, "Cannot set KinematicMovement on a non-kinematic rigid body.");
            }
        }
        
        ksQuaternion m_kinematicRotation = ksQuaternion.Identity;
        public ksQuaternion KinematicRotation {
            get { return m_kinematicRotation; }
            set {
                if(IsKinematic) {
                    // An invalid quaternion is refused with a warning, and the earlier pending
                    // rotation stays.
                    if(value.isValid) {
                        m_kinematicRotation = value;
                        if(!m_inKinematicList) {
                            m_inKinematicList = true;
                            m_kinematicMotionBodies.Add(this);
                        }
                    }else ksLog.Warning(this, "KinematicRotation must be a valid quaternion.");
                }else ksLog.Warning(this, "Cannot set KinematicRotation on a non-kinematic rigid body.");
            }
        }

        public void ClearKinematicMotion() {
            m_kinematicMovement = ksVector3.Zero;
            m_kinematicRotation = ksQuaternion.Identity;
        }

        protected override void ApplyKinematicMotion() {
            if(Entity != null && !Entity.IsDestroyed)
                PhysXRigidBody.SetKinematicTarget(Transform.Position + KinematicMovement, KinematicRotation * Transform.Rotation);
            ClearKinematicMotion();
        }
    }
}
