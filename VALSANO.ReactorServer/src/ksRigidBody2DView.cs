/*
 * Gives scripts a rigid body confined to the XY plane on top of the same native dynamic body as
 * the 3D version. 2D values are lifted to 3D with Z set to zero, scalar torque and angular
 * velocity act about Z, and angles are in degrees. Attaching adds locks on Z movement and on X and
 * Y rotation, and the Constraints setter always puts them back, so 2D constraints can only add
 * locks within the plane. Kinematic motion is queued through m_inKinematicList and
 * m_kinematicMotionBodies and used up by ApplyKinematicMotion, just as in the 3D body.
 */
namespace VALSANO.Reactor.Server {
    public class ksRigidBody2DView : ksBaseRigidBody, ksIRigidBody2D {
        ksVector2 m_kinematicMovement;
        float m_kinematicRotation;

        public override void Attached() {
            base.Attached();

            ksPlayerController p = Entity.PlayerController;
            if(p != null && p.RigidBody2D != this)
                p.RigidBody2D = this;

            //lock any movement not on xy plane
            PhysXRigidBody.LockFlags |= PhysX.pxLockFlags.LOCK_LINEAR_Z | PhysX.pxLockFlags.LOCK_ANGULAR_X | PhysX.pxLockFlags.LOCK_ANGULAR_Y;
        }

        public override void Detached() {
            base.Detached();

            ksPlayerController p = Entity.PlayerController;
            if(p != null && p.RigidBody2D == this)
                p.RigidBody2D = null;
        }

        //FORCES
        public void AddForce(ksVector2 force, ksForceMode mode = ksForceMode.Acceleration) {
            if(force == ksVector2.Zero)
                return;

            if(mode == ksForceMode.Impulse && Physics.AutoSync) BuildMassProperties();
            PhysXRigidBody.AddForce(new ksVector3(force.X, force.Y, 0f), mode, true);
        }
        

        public void AddForceRelative(ksVector2 force, ksForceMode mode = ksForceMode.Acceleration) {
            if(force == ksVector2.Zero || Entity == null || Entity.IsDestroyed) return;

            if(mode == ksForceMode.Impulse && Physics.AutoSync) BuildMassProperties();
            // The zero-Z force is turned by the entity's full rotation before it is applied.
            PhysXRigidBody.AddForce(Transform.Rotation * new ksVector3(force.X, force.Y, 0f), mode, true);
        }

        public void AddForceAtPosition(ksVector2 force, ksVector2 position, ksForceMode mode = ksForceMode.Acceleration) {
            // Using the world centre of mass Z puts the force in the plane through the centre of
            // mass, so the lever arm has no Z part and the torque falls only about Z.
            base.AddForceAtPosition(new ksVector3(force.X, force.Y, 0f), new ksVector3(position.X, position.Y, base.WorldCenterOfMass.Z), mode);
        }
        
        public void AddTorque(float torque, ksForceMode mode = ksForceMode.Acceleration) {
            if(torque == 0 || Entity == null || Entity.IsDestroyed) return;

            if(mode == ksForceMode.Impulse && Physics.AutoSync) BuildMassProperties();
            // A scalar torque is a turn about Z; a positive value turns the body from X toward Y.
            PhysXRigidBody.AddTorque(new ksVector3(0f, 0f, torque), mode, true);
        }


        //XY CONSTRAINTS
        public ksRigidBody2DConstraints Constraints {
            get {
                // Only the in-plane locks are reported; the fixed Z and X/Y rotation locks never
                // show up here.
                PhysX.pxLockFlags l = PhysXRigidBody.LockFlags;
                ksRigidBody2DConstraints c = ksRigidBody2DConstraints.NONE;
                if((l & PhysX.pxLockFlags.LOCK_LINEAR_X) != 0) c |= ksRigidBody2DConstraints.FREEZE_POSITION_X;
                if((l & PhysX.pxLockFlags.LOCK_LINEAR_Y) != 0) c |= ksRigidBody2DConstraints.FREEZE_POSITION_Y;
                if((l & PhysX.pxLockFlags.LOCK_ANGULAR_Z) != 0) c |= ksRigidBody2DConstraints.FREEZE_ROTATION;

                return c;
            }
            set {
                // The setter starts from the plane locks, so assigning NONE still leaves the body
                // in the plane; FREEZE_ROTATION, for example, gives linear Z plus angular X, Y and
                // Z locks.
                PhysX.pxLockFlags f = PhysX.pxLockFlags.LOCK_LINEAR_Z | PhysX.pxLockFlags.LOCK_ANGULAR_X | PhysX.pxLockFlags.LOCK_ANGULAR_Y;
                if((value & ksRigidBody2DConstraints.FREEZE_POSITION_X) != 0) f |= PhysX.pxLockFlags.LOCK_LINEAR_X;
                if((value & ksRigidBody2DConstraints.FREEZE_POSITION_Y) != 0) f |= PhysX.pxLockFlags.LOCK_LINEAR_Y;
                if((value & ksRigidBody2DConstraints.FREEZE_ROTATION) != 0) f |= PhysX.pxLockFlags.LOCK_ANGULAR_Z;

                PhysXRigidBody.LockFlags = f;
            }
        }

        
        //VELOCITIES
        public ksVector2 Velocity {
            get { return PhysXRigidBody.LinearVelocity.XY; }
            // Setting velocity also zeroes any Z velocity, while the getter drops Z.
            set { PhysXRigidBody.LinearVelocity = new ksVector3(value.X, value.Y, 0f); }
        }

        public float AngularVelocity {
            get { return PhysXRigidBody.AngularVelocity.Z * ksMath.RadToDeg; }
            // Setting replaces the whole angular velocity, so any X or Y spin is cleared.
            set { PhysXRigidBody.AngularVelocity = new ksVector3(0f, 0f, value * ksMath.DegToRad); }
        }

        
        //KINEMATIC MOTION
        public ksVector2 KinematicMovement {
            get { return m_kinematicMovement; }
            set {
                if(IsKinematic) {
                    m_kinematicMovement = value;
                    if(!m_inKinematicList) {
                        m_inKinematicList = true;
                        m_kinematicMotionBodies.Add(this);
                    }
                }else ksLog.Warning(this, "Cannot set KinematicMovement on a non-kinematic rigid body.");
            }
        }

        public float KinematicRotation {
            // Stored in radians; setting 90 stores about 1.5708.
            get { return KinematicRotationRadians * ksMath.RadToDeg; }
            set { KinematicRotationRadians = value * ksMath.DegToRad; }
        }
        
        public float KinematicRotationRadians {
            get { return m_kinematicRotation; }
            set {
                // A non-kinematic body drops the value with a warning, and the list flag stops the
                // body being queued twice.
                if(IsKinematic) {
                    m_kinematicRotation = value;
                    if(!m_inKinematicList) {
                        m_inKinematicList = true;
                        m_kinematicMotionBodies.Add(this);
                    }
                }else ksLog.Warning(this, "Cannot set KinematicRotation on a non-kinematic rigid body.");
            }
        }

        public void ClearKinematicMotion() {
            m_kinematicMovement = ksVector2.Zero;
            m_kinematicRotation = 0f;
        }

        protected override void ApplyKinematicMotion() {
            if(Entity != null && !Entity.IsDestroyed)
                PhysXRigidBody.SetKinematicTarget(Transform.Position + new ksVector3(m_kinematicMovement.X, m_kinematicMovement.Y, 0f),
                                                  ksQuaternion.FromAxisAngleRadians(ksVector3.Forward, m_kinematicRotation) * Transform.Rotation);
            ClearKinematicMotion();
        }


        //MASS PROPERTIES
        public new ksVector2 CenterOfMass {
            get { return base.CenterOfMass.XY; }
            // Only X and Y are replaced; the current Z of the centre of mass is kept.
            set { base.CenterOfMass = new ksVector3(value.X, value.Y, base.CenterOfMass.Z); }
        }
        public new ksVector2 WorldCenterOfMass {
            get { return base.WorldCenterOfMass.XY; }
            // As with CenterOfMass, X and Y are set and the current world Z stays.
            set { base.WorldCenterOfMass = new ksVector3(value.X, value.Y, base.WorldCenterOfMass.Z); }
        }
    }
}
