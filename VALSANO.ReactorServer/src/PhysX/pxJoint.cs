using System;
using System.Runtime.InteropServices;

namespace VALSANO.Reactor.Server.PhysX
{
    /// <summary>
    /// Managed wrapper over a native joint handle; every member forwards to the native library
    /// through Ptr, so the handle must be valid for the lifetime of any call.
    /// </summary>
    public class pxJoint : UnmanagedPtr
    {
        #region Native Methods


        [DllImport("KSPhysX.dll", EntryPoint = "Joint_SetActors", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetActors(IntPtr joint, IntPtr actor0, IntPtr actor1);

        [DllImport("KSPhysX.dll", EntryPoint = "Joint_GetActors", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetActors(IntPtr joint, ref IntPtr actor0, ref IntPtr actor1);

        [DllImport("KSPhysX.dll", EntryPoint = "Joint_SetLocalPose", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetLocalPose(IntPtr joint, byte actorIndex, ref ksVector3 position, ref ksQuaternion rotation);

        [DllImport("KSPhysX.dll", EntryPoint = "Joint_GetLocalPose", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetLocalPose(IntPtr joint, byte actorIndex, ref ksVector3 position, ref ksQuaternion rotation);

        [DllImport("KSPhysX.dll", EntryPoint = "Joint_GetRelativeTransform", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetRelativeTransform(IntPtr joint, ref ksVector3 position, ref ksQuaternion rotation);

        [DllImport("KSPhysX.dll", EntryPoint = "Joint_GetRelativeLinearVelocity", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetRelativeLinearVelocity(IntPtr joint, ref ksVector3 velocity);

        [DllImport("KSPhysX.dll", EntryPoint = "Joint_GetRelativeAngularVelocity", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetRelativeAngularVelocity(IntPtr joint, ref ksVector3 angularVelocity);

        [DllImport("KSPhysX.dll", EntryPoint = "Joint_SetBreakForce", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetBreakForce(IntPtr joint, float force, float torque);

        [DllImport("KSPhysX.dll", EntryPoint = "Joint_GetBreakForce", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetBreakForce(IntPtr joint, ref float force, ref float torque);

        [DllImport("KSPhysX.dll", EntryPoint = "Joint_SetConstraintFlags", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetConstraintFlags(IntPtr joint, ushort flags);

        [DllImport("KSPhysX.dll", EntryPoint = "Joint_SetConstraintFlag", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetConstraintFlag(IntPtr joint, ushort flag, bool value);

        [DllImport("KSPhysX.dll", EntryPoint = "Joint_GetConstraintFlags", CallingConvention = CallingConvention.Cdecl)]
        private static extern ushort GetConstraintFlags(IntPtr joint);

        [DllImport("KSPhysX.dll", EntryPoint = "Joint_SetInvMassScale0", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetInvMassScale0(IntPtr joint, float invMassScale);

        [DllImport("KSPhysX.dll", EntryPoint = "Joint_GetInvMassScale0", CallingConvention = CallingConvention.Cdecl)]
        private static extern float GetInvMassScale0(IntPtr joint);

        [DllImport("KSPhysX.dll", EntryPoint = "Joint_SetInvInertiaScale0", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetInvInertiaScale0(IntPtr joint, float invInertiaScale);

        [DllImport("KSPhysX.dll", EntryPoint = "Joint_GetInvInertiaScale0", CallingConvention = CallingConvention.Cdecl)]
        private static extern float GetInvInertiaScale0(IntPtr joint);

        [DllImport("KSPhysX.dll", EntryPoint = "Joint_SetInvMassScale1", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetInvMassScale1(IntPtr joint, float invMassScale);

        [DllImport("KSPhysX.dll", EntryPoint = "Joint_GetInvMassScale1", CallingConvention = CallingConvention.Cdecl)]
        private static extern float GetInvMassScale1(IntPtr joint);

        [DllImport("KSPhysX.dll", EntryPoint = "Joint_SetInvInertiaScale1", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetInvInertiaScale1(IntPtr joint, float invInertiaScale);

        [DllImport("KSPhysX.dll", EntryPoint = "Joint_GetInvInertiaScale1", CallingConvention = CallingConvention.Cdecl)]
        private static extern float GetInvInertiaScale1(IntPtr joint);

        [DllImport("KSPhysX.dll", EntryPoint = "Joint_GetConstraint", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GetConstraint(IntPtr joint);

        [DllImport("KSPhysX.dll", EntryPoint = "Joint_GetForce", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetForce(IntPtr joint, ref ksVector3 force, ref ksVector3 torque);

        #endregion

        /// <summary>
        /// Not supposed to be instantiated.
        /// </summary>
        internal pxJoint() { }

        /// <summary>
        /// Sets the actors.
        /// </summary>
        /// <param name="actor0"></param>
        /// <param name="actor1"></param>
        public void SetActors(pxRigidActor actor0, pxRigidActor actor1)
        {
            // A null actor is passed as a zero pointer, which leaves that side of the joint
            // attached to nothing rather than throwing.
            SetActors(Ptr, actor0 == null ? IntPtr.Zero : actor0.Ptr, actor1 == null ? IntPtr.Zero : actor1.Ptr);
        }

        /// <summary>
        /// Gets or sets the first dynamic actor of the joint.
        /// </summary>
        /// <remarks>Setting changes both actors.</remarks>
        public pxRigidActor Actor0
        {
            get
            {
                // Both outputs start at zero so a native call that writes nothing yields a null
                // actor instead of garbage.
                IntPtr actor0 = IntPtr.Zero, actor1 = IntPtr.Zero;
                GetActors(Ptr, ref actor0, ref actor1);
                // Find maps the raw pointer back to its managed wrapper; a zero or unknown pointer
                // gives whatever Find returns for it, so callers should expect null.
                return Find<pxRigidActor>(actor0);
            }
            set
            {
                // Setting one actor still requires both in the native call, so the current pair is
                // read first and the other side is passed back unchanged.
                IntPtr actor0 = IntPtr.Zero, actor1 = IntPtr.Zero;
                GetActors(Ptr, ref actor0, ref actor1);
                // The other actor goes back as the raw pointer just read, so it is preserved even
                // if it has no managed wrapper.
                SetActors(Ptr, value == null ? IntPtr.Zero : value.Ptr, actor1);
            }
        }

        /// <summary>
        /// Gets or sets the second dynamic actor of the joint.
        /// </summary>
        /// <remarks>Setting changes both actors.</remarks>
        public pxRigidActor Actor1
        {
            get
            {
                IntPtr actor0 = IntPtr.Zero, actor1 = IntPtr.Zero;
                GetActors(Ptr, ref actor0, ref actor1);
                return Find<pxRigidActor>(actor1);
            }
            set
            {
                IntPtr actor0 = IntPtr.Zero, actor1 = IntPtr.Zero;
                GetActors(Ptr, ref actor0, ref actor1);
                // Mirror of the Actor0 setter: actor0 is re-sent unchanged and only the second
                // slot is replaced.
                SetActors(Ptr, actor0, value == null ? IntPtr.Zero : value.Ptr);
            }
        }

        /// <summary>
        /// Sets the relative pose of the two jointed actors at the joint reference frame.
        /// </summary>
        /// <param name="actorIndex">Index of the actor (0 or 1)</param>
        /// <param name="position">Local position frame of the actor</param>
        /// <param name="rotation">Local rotation of the actor</param>
        public void SetLocalPose(pxJointActorIndex actorIndex, ksVector3 position, ksQuaternion rotation)
        {
            // The enum is narrowed to a byte for the native index, so only values 0 and 1 are
            // meaningful here.
            SetLocalPose(Ptr, (byte)actorIndex, ref position, ref rotation);
        }

        /// <summary>
        /// Retrieves the relative pose at the joint reference frame.
        /// </summary>
        /// <param name="position"></param>
        /// <param name="rotation"></param>
        public void GetLocalPose(pxJointActorIndex actorIndex, out ksVector3 position, out ksQuaternion rotation)
        {
            // The out values are seeded with zero and identity so a native call that leaves them
            // untouched still returns a valid pose.
            position = ksVector3.Zero;
            rotation = ksQuaternion.Identity;
            GetLocalPose(Ptr, (byte)actorIndex, ref position, ref rotation);
        }

        /// <summary>
        /// Retrieves the relative pose of body1's reference frame relative to body0 (i.e. the pose of the constraint frame 0 relative to constraint frame 1). <br />
        /// This function may be called for any constraint, but is intended for use with user constraints (equivalently, for custom constraints, the value PxJointConcreteType::eUNDEFINED).<br />
        /// Internal constraints (with concrete types other than PxJointConcreteType::eUNDEFINED) are solved in reduced coordinates and do not have this information available.<br />
        /// <b>Default:</b> PxTransform(PxIdentity)
        /// </summary>
        /// <param name="position"></param>
        /// <param name="rotation"></param>
        public void GetRelativeTransform(out ksVector3 position, out ksQuaternion rotation)
        {
            // Same seeding as GetLocalPose: zero offset and identity rotation are the defaults if
            // nothing is written.
            position = ksVector3.Zero;
            rotation = ksQuaternion.Identity;
            GetRelativeTransform(Ptr, ref position, ref rotation);
        }

        /// <summary>
        /// Retrieves the body's relative linear velocity relative the other body defined as (v0-v1).<br />
        /// This function is often called 'joint velocity'. This function may be called for any constraint, but is intended for use with user constraints 
        /// (equivalently, for custom constraints, the value PxJointConcreteType::eUNDEFINED). Internal constraints (with concrete types other than PxJointConcreteType::eUNDEFINED) are solved in reduced coordinates and do not have this information available.
        /// </summary>
        public ksVector3 RelativeLinearVelocity
        {
            get
            {
                // Seeded with zero so an unwritten result reads as no relative motion.
                ksVector3 temp = ksVector3.Zero;
                GetRelativeLinearVelocity(Ptr, ref temp);
                return temp;
            }
        }

        /// <summary>
        /// Constraint angular velocity This function is often called 'joint velocity'. This function may be called for any constraint, but is intended for use with user constraints 
        /// (equivalently, for custom constraints, the value PxJointConcreteType::eUNDEFINED). Internal constraints (with concrete types other than PxJointConcreteType::eUNDEFINED) are solved in reduced coordinates and do not have this information available.<br />
        /// <b>Default:</b> PxVec3(0)
        /// </summary>
        public ksVector3 RelativeAngularVelocity
        {
            get
            {
                ksVector3 temp = ksVector3.Zero;
                GetRelativeAngularVelocity(Ptr, ref temp);
                return temp;
            }
        }

        /// <summary>
        /// Sets the linear and angular break forces that this joint constraint can withstand before breaking.
        /// </summary>
        /// <param name="force"></param>
        /// <param name="torque"></param>
        public void SetBreakForce(float force, float torque)
        {
            // Both limits are set together; there is no native call for changing only one of them.
            SetBreakForce(Ptr, force, torque);
        }

        /// <summary>
        /// Retrieves the linear and angular break forces for this joint constraint.
        /// </summary>
        /// <param name="force"></param>
        /// <param name="torque"></param>
        public void GetBreakForce(out float force, out float torque)
        {
            // Zero-initialised because the native side fills the values through references, and C#
            // requires out parameters to be assigned.
            force = 0.0f;
            torque = 0.0f;
            GetBreakForce(Ptr, ref force, ref torque);
        }

        /// <summary>
        /// Gets or sets constraint flags.
        /// </summary>
        public pxConstraintFlags ConstraintFlags
        {
            // The flags travel as a 16-bit value, so pxConstraintFlags must fit in ushort or the
            // cast drops the high bits.
            get { return (pxConstraintFlags)GetConstraintFlags(Ptr); }
            set { SetConstraintFlags(Ptr, (ushort)value); }
        }

        /// <summary>
        /// Sets or clears a constaint flags.
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="value"></param>
        public void SetConstraintFlag(pxConstraintFlags flag, bool value)
        {
            // Changes one flag natively, leaving the other bits as they are, unlike the
            // ConstraintFlags setter which replaces them all.
            SetConstraintFlag(Ptr, (ushort)flag, value);
        }

        /// <summary>
        /// Gets a flag. A flag might be set by default by wrapper Constraint and a flag might be changed internally (you can use PxConstraintFlag various enums to change them).
        /// </summary>
        /// <param name="flag"></param>
        /// <returns>True if set, false otherwise</returns>
        public bool GetConstraintFlag(pxConstraintFlags flag)
        {
            // Requires every bit in flag to be set, so a combined mask returns true only when all
            // its bits are on.
            return (this.ConstraintFlags & flag) == flag;
        }

        /// <summary>
        /// Gets or sets the inverse mass scale for body #0. <br />
        /// Range: [0, inf)<br />
        /// Default: 1
        /// </summary>
        public float InvMassScale0
        {
            get { return GetInvMassScale0(Ptr); }
            set { SetInvMassScale0(Ptr, value); }
        }

        /// <summary>
        /// Gets or sets the inverse inertia scale for body #0. <br />
        /// Range: [0, inf)<br />
        /// Default: 1
        /// </summary>
        public float InvInertiaScale0
        {
            get { return GetInvInertiaScale0(Ptr); }
            set { SetInvInertiaScale0(Ptr, value); }
        }

        /// <summary>
        /// Gets or sets the inverse mass scale for body #1. <br />
        /// Range: [0, inf)<br />
        /// Default: 1
        /// </summary>
        public float InvMassScale1
        {
            get { return GetInvMassScale1(Ptr); }
            set { SetInvMassScale1(Ptr, value); }
        }

        /// <summary>
        /// Gets or sets the inverse inertia scale for body #1. <br />
        /// Range: [0, inf)<br />
        /// Default: 1
        /// </summary>
        public float InvInertiaScale1
        {
            get { return GetInvInertiaScale1(Ptr); }
            set { SetInvInertiaScale1(Ptr, value); }
        }

        /// <summary>
        /// Retrieves force applied at constraint.
        /// </summary>
        /// <param name="force">output: force in the joint frame.</param>
        /// <param name="torque">output: torque in the joint frame.</param>
        public void GetForce(out ksVector3 force, out ksVector3 torque)
        {
            // Zero-seeded so the result is defined even if the native call writes nothing.
            force = ksVector3.Zero;
            torque = ksVector3.Zero;
            GetForce(Ptr, ref force, ref torque);
        }
    }

    /// <summary>
    /// A structure defining a linear joint limit.
    /// </summary>
    public struct pxJointLinearLimit
    {
        /// <summary>
        /// Field order and types form the layout handed to native code; reordering or adding fields
        /// changes what the native side reads.
        /// </summary>
        public float restitution;
        public float bounceThreshold;
        public float stiffness, damping;
        public float contactDistance;
        public float value;

        /// <summary>
        /// Constructor for a linear limit.
        /// </summary>
        public pxJointLinearLimit(float scale, float extent, float contactDist = -1.0f)
        {
            restitution = 0.0f;
            bounceThreshold = 0.0f;
            stiffness = damping = 0.0f;
            // The default of -1 means "derive it": 1% of scale, so scale 100 gives a contact
            // distance of 1. Any other value, including 0, is used as given.
            contactDistance = (contactDist == -1) ? 0.01f * scale : contactDist;
            value = extent;
        }
    }

    /// <summary>
    /// A structure defining a pair of limits where the lower limit may be greater than the upper limit.
    /// </summary>
    public struct pxJointLinearLimitPair
    {
        /// <summary>
        /// Field order is the layout the native side expects; keep it unchanged.
        /// </summary>
        public float restitution, bounceThreshold;
        public float stiffness, damping;
        public float contactDistance;
        /// <summary>
        /// upper comes before lower here, the reverse of the constructor parameter order.
        /// </summary>
        public float upper, lower;

        /// <summary>
        /// Constructor for a joint limit pair.
        /// </summary>
        /// <param name="scale"></param>
        /// <param name="lowerLimit"></param>
        /// <param name="upperLimit"></param>
        /// <param name="contactDist"></param>
        public pxJointLinearLimitPair(float scale, float lowerLimit = -1.1342745e+38f, float upperLimit = 1.1342745e+38f, float contactDist = -1.0f)
        {
            restitution = 0.0f;
            // The bounce threshold grows with scale: scale 1 gives 2, scale 100 gives 200.
            bounceThreshold = 2.0f * scale;
            stiffness = damping = 0.0f;
            // The derived distance is capped at just under half the range so the two limit zones
            // do not overlap. Example: scale 1, lower -1, upper 1 gives min(0.01, 0.98) = 0.01.
            // The 0.49 factor is applied to each limit separately so the default limits, close to
            // float max, do not overflow when subtracted.
            contactDistance = (contactDist == -1) ? Math.Min(scale * 0.01f, upperLimit * 0.49f - lowerLimit * 0.49f) : contactDist;                        
            upper = upperLimit;
            lower = lowerLimit;
        }
    }

    /// <summary>
    /// A structure defining a pair of limits in angle (radian) where the lower limit may be greater than the upper limit.
    /// </summary>
    public struct pxJointAngularLimitPair
    {
        public float restitution, bounceThreshold;
        public float stiffness, damping;
        public float contactDistance;
        public float upper, lower;

        /// <summary>
        /// Angles are in radians. The default contact distance is derived when contactDist is -1.
        /// </summary>
        public pxJointAngularLimitPair(float lowerLimit, float upperLimit, float contactDist = -1.0f)
        {
            restitution = 0.0f;
            bounceThreshold = 0.5f;
            stiffness = damping = 0.0f;
            // Example: lower -0.5, upper 0.5 gives min(0.1, 0.49) = 0.1; lower 0, upper 0.1 gives
            // 0.049. If lower is greater than upper the result is negative.
            contactDistance = (contactDist == -1) ? Math.Min(0.1f, 0.49f * (upperLimit - lowerLimit)) : contactDist;
            upper = upperLimit;
            lower = lowerLimit;
        }

    
    }

    /// <summary>
    /// A structure defining a swing cone shaped joint limit.
    /// </summary>
    public struct pxJointLimitCone
    {
        /// <summary>
        /// Same leading field layout as the other limit structs; yAngle and zAngle follow in that
        /// order.
        /// </summary>
        public float restitution, bounceThreshold;
        public float stiffness, damping;
        public float contactDistance;
        public float yAngle, zAngle;

        /// <summary>
        /// An elliptic cone limit for rotation about the local x axis.
        /// </summary>
        /// <param name="yLimitAngle">Angular limit from the y axis, in radians. From the interval [0, Pi/2) Exclusive.</param>
        /// <param name="zLimitAngle">Angular limit from the z axis, in radians. From the interval [0, Pi/2) Exclusive.</param>
        /// <param name="contactDist">the distance inside the limit value at which the limit will be considered to be active by the solver. Setting it to -1.0f lets PhysX compute a default value.</param>
        public pxJointLimitCone(float yLimitAngle, float zLimitAngle, float contactDist = -1.0f)
        {
            restitution = 0.0f;
            bounceThreshold = 0.5f;
            stiffness = damping = 0.0f;
            // Uses the smaller cone angle. Example: y 0.2, z 1.0 gives min(0.1, 0.098) = 0.098.
            contactDistance = (contactDist == -1) ? Math.Min(0.1f, Math.Min(yLimitAngle, zLimitAngle) * 0.49f) : contactDist;
            this.yAngle = yLimitAngle;
            this.zAngle = zLimitAngle;
        }

        /// <summary>
        /// An elliptic cone limit for soft constraint for rotation about the local x axis.
        /// </summary>
        /// <param name="yLimitAngle">Angular limit from the y axis, in radians. From the interval [0, Pi/2) Exclusive.</param>
        /// <param name="zLimitAngle">Angular limit from the z axis, in radians. From the interval [0, Pi/2) Exclusive.</param>
        /// <param name="springStiffness">Strength of spring trying to reach the limit.</param>
        /// <param name="springDamping">Damping when the spring has been trying to reach the limit.</param>
        public pxJointLimitCone(float yLimitAngle, float zLimitAngle, float springStiffness, float springDamping)
        {
            // The soft-limit form uses the spring instead of contact distance and bounce, so both
            // are zero.
            restitution = 0.0f;
            bounceThreshold = 0.0f;
            stiffness = springStiffness;
            damping = springDamping;
            contactDistance = 0.0f;
            this.yAngle = yLimitAngle;
            this.zAngle = zLimitAngle;
        }


    }

    /// <summary>
    /// A structure defining a pyramid shaped joint limit.
    /// </summary>
    public struct pxJointLimitPyramid
    {
        /// <summary>
        /// The field order, min before max for each axis, is the layout passed to native code.
        /// </summary>
        public float restitution, bounceThreshold;
        public float stiffness, damping;
        public float contactDistance;
        public float yAngleMin, yAngleMax;
        public float zAngleMin, zAngleMax;

        /// <summary>
        /// A pyramidal limit for rotation about the local x axis.
        /// </summary>
        /// <param name="yLimitAngleMin"></param>
        /// <param name="yLimitAngleMax"></param>
        /// <param name="zLimitAngleMin"></param>
        /// <param name="zLimitAngleMax"></param>
        /// <param name="contactDist"></param>
        public pxJointLimitPyramid(float yLimitAngleMin, float yLimitAngleMax, float zLimitAngleMin, float zLimitAngleMax, float contactDist = -1.0f)
        {
            restitution = 0.0f;
            bounceThreshold = 0.0f;
            stiffness = damping = 0.0f;           
            this.yAngleMin = yLimitAngleMin;
            this.yAngleMax = yLimitAngleMax;
            this.zAngleMin = zLimitAngleMin;
            this.zAngleMax = zLimitAngleMax;

            // Only exactly -1 triggers the derived default, which is computed per axis and then
            // takes the smaller one.
            if(contactDist == -1)
            {
                // Example: y range -0.1..0.1 gives min(0.1, 0.098) = 0.098; if z is wider, 0.098
                // is kept.
                float yMax = Math.Min(0.1f, 0.49f * (yLimitAngleMax - yLimitAngleMin));
                float zMax = Math.Min(0.1f, 0.49f * (zLimitAngleMax - zLimitAngleMin));
                this.contactDistance = Math.Min(yMax, zMax);
            }
            else
            {
                this.contactDistance = contactDist;
            }
        }

        /// <summary>
        /// Spring-driven variant: the contact distance and bounce threshold stay zero, and the
        /// stiffness and damping soften the limit.
        /// </summary>
        public pxJointLimitPyramid(float yLimitAngleMin, float yLimitAngleMax, float zLimitAngleMin, float zLimitAngleMax, float springStiffness, float springDamping)
        {
            restitution = 0.0f;
            bounceThreshold = 0.0f;
            stiffness = springStiffness;
            damping = springDamping;
            contactDistance = 0.0f;
            this.yAngleMin = yLimitAngleMin;
            this.yAngleMax = yLimitAngleMax;
            this.zAngleMin = zLimitAngleMin;
            this.zAngleMax = zLimitAngleMax;
        }
    }

    /// <summary>
    /// Parameters to define a drive in D6 joint.
    /// </summary>
    public struct pxD6JointDrive
    {
        /// <summary>
        /// The drive's spring stiffness.
        /// default value = 0.0f
        /// </summary>
        public float stiffness;

        /// <summary>
        /// The drive's damping.
        /// default value = 0.0f
        /// </summary>
        public float damping;

        /// <summary>
        /// The drive's force limit.
        /// default value = PX_MAX_F32
        /// </summary>
        public float forceLimit;

        /// <summary>
        /// Drive type (i.e., force vs acceleration, see #PxD6JointDriveFlags)
        /// </summary>
        public pxD6JointDriveFlag flags;

        /// <summary>
        /// Constructs a drive.
        /// </summary>
        /// <param name="driveStiffness">Drive spring stiffness</param>
        /// <param name="driveDamping">Drive damping</param>
        /// <param name="driveForceLimit">Drive force limit</param>
        /// <param name="isAcceleration">True means that the drive will generate acceleration.
        /// False means that it will generate force.</param>
        public pxD6JointDrive(float driveStiffness, float driveDamping, float driveForceLimit, bool isAcceleration = false)
        {
            stiffness = driveStiffness;
            damping = driveDamping;
            forceLimit = driveForceLimit;
            // Force mode is encoded as no flags set; only the acceleration bit is ever added.
            flags = isAcceleration ? pxD6JointDriveFlag.eACCELERATION : (pxD6JointDriveFlag)0;
        }
    }

}
