using System;
using System.Runtime.InteropServices;

namespace VALSANO.Reactor.Server.PhysX
{
    /// <summary>
    /// A joint that can be used for any binary constraint
    /// </summary>
    public class pxD6Joint : pxJoint
    {
        /// <summary>
        /// Enums travel across the boundary as single bytes, so pxD6Axis and pxD6Motion values must
        /// fit in 0 to 255.
        /// </summary>
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void D6Joint_SetMotion(IntPtr joint, byte axis, byte type);
        public void SetMotion(IntPtr joint, pxD6Axis axis, pxD6Motion motion) { D6Joint_SetMotion(Ptr, (byte)axis, (byte)motion); }
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern byte D6Joint_GetMotion(IntPtr joint, byte axis);
        /// <summary>
        /// The byte returned is cast back to pxD6Motion without validation. An unnamed value comes
        /// back as an undefined enum value.
        /// </summary>
        public pxD6Motion GetMotion(IntPtr joint, pxD6Axis axis) { return (pxD6Motion)D6Joint_GetMotion(Ptr, (byte)axis); }

        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern float D6Joint_GetTwistAngle(IntPtr joint);
        /// <summary>
        /// Read from the native joint on each access. The value is not cached.
        /// </summary>
        public float TwistAngle { get { return D6Joint_GetTwistAngle(Ptr); } }
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern float D6Joint_GetSwingYAngle(IntPtr joint);
        public float SwingYAngle { get { return D6Joint_GetSwingYAngle(Ptr); } }
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern float D6Joint_GetSwingZAngle(IntPtr joint);
        public float SwingZAngle { get { return D6Joint_GetSwingZAngle(Ptr); } }

        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void D6Joint_SetDistanceLimit(IntPtr joint, ref pxJointLinearLimit limit);
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void D6Joint_GetDistanceLimit(IntPtr joint, ref pxJointLinearLimit limit);
        /// <summary>
        /// Specifies the linear movement limits, applied when the <see cref="pxD6Motion.Limited"/> motion is specified on any axis.
        /// </summary>
        public pxJointLinearLimit DistanceLimit
        {
            // A zeroed struct is created and then filled by the native getter through ref. A
            // setter passes its own copy by ref, so the caller's value is never modified.
            get { var limit = new pxJointLinearLimit(); D6Joint_GetDistanceLimit(Ptr, ref limit); return limit; }
            set { D6Joint_SetDistanceLimit(Ptr, ref value); }
        }

        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void D6Joint_SetLinearLimit(IntPtr joint, byte axis, ref pxJointLinearLimitPair limit);
        public void SetLinearLimit(pxD6Axis axis, pxJointLinearLimitPair limit) { D6Joint_SetLinearLimit(Ptr, (byte)axis, ref limit); }
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void D6Joint_GetLinearLimit(IntPtr joint, byte axis, ref pxJointLinearLimitPair limit);
        /// <summary>
        /// A zeroed struct is created and filled in place by the native getter for the requested
        /// axis.
        /// </summary>
        public pxJointLinearLimitPair GetLinearLimit(pxD6Axis axis) { pxJointLinearLimitPair limit = new pxJointLinearLimitPair(); D6Joint_GetLinearLimit(Ptr, (byte)axis, ref limit); return limit; }

        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void D6Joint_SetTwistLimit(IntPtr joint, ref pxJointAngularLimitPair limit);
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void D6Joint_GetTwistLimit(IntPtr joint, ref pxJointAngularLimitPair limit);
        /// <summary>
        /// Specifies the twist angle limits, applied when the <see cref="pxD6Motion.Limited"/>(twist motion axis) is specified
        /// </summary>
        public pxJointAngularLimitPair TwistLimit
        {
            get { var limit = new pxJointAngularLimitPair(); D6Joint_GetTwistLimit(Ptr, ref limit); return limit; }
            set { D6Joint_SetTwistLimit(Ptr, ref value); }
        }

        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void D6Joint_SetSwingLimit(IntPtr joint, ref pxJointLimitCone limit);
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void D6Joint_GetSwingLimit(IntPtr joint, ref pxJointLimitCone limit);
        /// <summary>
        /// Specifies swing limits, which are limits on motion about the joint's YZ axis.
        /// The limits are applied when either or both of the <see cref="pxD6Motion.Limited"/> (swing Y and swing Z axes) are specified.
        /// </summary>
        public pxJointLimitCone SwingLimit
        {
            get { var limit = new pxJointLimitCone(); D6Joint_GetSwingLimit(Ptr, ref limit); return limit; }
            set { D6Joint_SetSwingLimit(Ptr, ref value); }
        }

        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void D6Joint_SetPyramidSwingLimit(IntPtr joint, ref pxJointLimitPyramid limit);
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void D6Joint_GetPyramidSwingLimit(IntPtr joint, ref pxJointLimitPyramid limit);
        /// <summary>
        /// Specifies swing limits, which are limits on motion about the joint's YZ axis.
        /// The limits are applied when either or both of the <see cref="pxD6Motion.Limited"/> (swing Y and swing Z axes) are specified.
        /// </summary>
        public pxJointLimitPyramid PyramidSwingLimit
        {
            get { var limit = new pxJointLimitPyramid(); D6Joint_GetPyramidSwingLimit(Ptr, ref limit); return limit; }
            set { D6Joint_SetPyramidSwingLimit(Ptr, ref value); }
        }

        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void D6Joint_GetDrive(IntPtr joint, byte index, ref pxD6JointDrive drive);
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void D6Joint_SetDrive(IntPtr joint, byte index, ref pxD6JointDrive drive);
        public void SetDrive(pxD6Drive index, pxD6JointDrive drive) { D6Joint_SetDrive(Ptr, (byte)index, ref drive); }
        /// <summary>
        /// A zeroed drive struct is created and filled by the native getter for the given drive
        /// index.
        /// </summary>
        public pxD6JointDrive GetDrive(pxD6Drive index) { pxD6JointDrive drive = new pxD6JointDrive(); D6Joint_GetDrive(Ptr, (byte)index, ref drive); return drive; }

        /// <summary>
        /// autowake defaults to true in the public wrapper and is passed straight to the native
        /// call.
        /// </summary>
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void D6Joint_SetDrivePosition(IntPtr joint, ref ksVector3 position, ref ksQuaternion rotation, bool autowake);
        /// <summary>
        /// Sets the desired drive position to be maintained
        /// </summary>
        /// <param name="position"></param>
        /// <param name="rotation"></param>
        /// <param name="autowake"></param>
        public void SetDrivePosition(ksVector3 position, ksQuaternion rotation, bool autowake = true) { D6Joint_SetDrivePosition(Ptr, ref position, ref rotation, autowake); }
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void D6Joint_GetDrivePosition(IntPtr joint, ref ksVector3 position, ref ksQuaternion rotation);
        /// <summary>
        /// Gets the desired drive position to be maintained
        /// </summary>
        /// <param name="position"></param>
        /// <param name="rotation"></param>
        public void GetDrivePosition(out ksVector3 position, out ksQuaternion rotation) { position = ksVector3.Zero; rotation = ksQuaternion.Identity; D6Joint_GetDrivePosition(Ptr, ref position, ref rotation); }
        
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void D6Joint_SetDriveVelocity(IntPtr joint, ref ksVector3 linear, ref ksVector3 angular, bool autowake);
        /// <summary>
        /// Set the velocity to be maintained
        /// </summary>
        /// <param name="linear"></param>
        /// <param name="angular"></param>
        /// <param name="autowake"></param>
        public void SetDriveVelocity(ksVector3 linear, ksVector3 angular, bool autowake = true) { D6Joint_SetDriveVelocity(Ptr, ref linear, ref angular, autowake); }
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void D6Joint_GetDriveVelocity(IntPtr joint, ref ksVector3 linear, ref ksVector3 angular);
        /// <summary>
        /// Get the velocity to be maintained
        /// </summary>
        /// <param name="linear"></param>
        /// <param name="angular"></param>
        public void GetDriveVelocity(ref ksVector3 linear, ref ksVector3 angular) { linear = ksVector3.Zero; angular = ksVector3.Zero; D6Joint_GetDriveVelocity(Ptr, ref linear, ref angular); }

        /// <summary>
        /// Set and get both go straight to the native joint. No range check is done here.
        /// </summary>
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void D6Joint_SetProjectionLinearTolerance(IntPtr joint, float tolerance);
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern float D6Joint_GetProjectionLinearTolerance(IntPtr joint);
        /// <summary>
        /// Distance error above which projection enforcement will be triggered to recover the joint.
        /// </summary>
        public float ProjectionLinearTolerance
        {
            get { return D6Joint_GetProjectionLinearTolerance(Ptr); }
            set { D6Joint_SetProjectionLinearTolerance(Ptr, value); }
        }

        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void D6Joint_SetProjectionAngularTolerance(IntPtr joint, float tolerance);
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern float D6Joint_GetProjectionAngularTolerance(IntPtr joint);
        /// <summary>
        /// Angular error above which projection enforcement will be triggered to recover the joint.
        /// </summary>
        public float ProjectionAngularTolerance
        {
            get { return D6Joint_GetProjectionAngularTolerance(Ptr); }
            set { D6Joint_SetProjectionAngularTolerance(Ptr, value); }
        }

        /// <summary>
        /// Construct the native joint
        /// </summary>
        /// <param name="actorA"></param>
        /// <param name="pointA"></param>
        /// <param name="orientationA"></param>
        /// <param name="actorB"></param>
        /// <param name="pointB"></param>
        /// <param name="orientationB"></param>
        public pxD6Joint(pxRigidActor actorA, ksVector3 pointA, ksQuaternion orientationA, pxRigidActor actorB, ksVector3 pointB, ksQuaternion orientationB)
        { SetUnmanagedPtr(pxPhysics.CreateD6Joint(actorA != null ? actorA.Ptr : IntPtr.Zero, ref pointA, ref orientationA, actorB != null ? actorB.Ptr : IntPtr.Zero, ref pointB, ref orientationB), Release); }
        /// <summary>
        /// EntryPoint maps this private Release onto the joint-specific native export. It is handed
        /// to SetUnmanagedPtr as the destroy callback for the created pointer.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "D6Joint_Release", CallingConvention = CallingConvention.Cdecl)]
        static extern void Release(IntPtr joint);
    }
}

namespace VALSANO.Reactor.Server.PhysX
{
    /// <summary>
    /// A joint which behaves in a similar way to an elastic rubber band
    /// </summary>
    public class pxDistanceJoint : pxJoint
    {
        /// <summary>
        /// Read live from the native joint, so the value reflects the last simulation step.
        /// </summary>
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern float DistanceJoint_GetDistance(IntPtr joint);
        /// <summary>
        /// The distance across the distance joint.
        /// </summary>
        public float Distance { get { return DistanceJoint_GetDistance(Ptr); } }
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void DistanceJoint_SetMinDistance(IntPtr joint, float distance);
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern float DistanceJoint_GetMinDistance(IntPtr joint);
        /// <summary>
        /// The minimum distance to which the joint will compress
        /// </summary>
        public float MinDistance { get { return DistanceJoint_GetMinDistance(Ptr); } set { DistanceJoint_SetMinDistance(Ptr, value); } }
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void DistanceJoint_SetMaxDistance(IntPtr joint, float distance);
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern float DistanceJoint_GetMaxDistance(IntPtr joint);
        /// <summary>
        /// The maximum distance to which the joint will extend away from its rest length
        /// </summary>
        public float MaxDistance { get { return DistanceJoint_GetMaxDistance(Ptr); } set { DistanceJoint_SetMaxDistance(Ptr, value); } }
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void DistanceJoint_SetTolerance(IntPtr joint, float tolerance);
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern float DistanceJoint_GetTolerance(IntPtr joint);
        /// <summary>
        /// The error tolerance of the joint, in distance units
        /// </summary>
        public float Tolerance { get { return DistanceJoint_GetTolerance(Ptr); } set { DistanceJoint_SetTolerance(Ptr, value); } }
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void DistanceJoint_SetStiffness(IntPtr joint, float stiffness);
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern float DistanceJoint_GetStiffness(IntPtr joint);
        /// <summary>
        /// A spring coefficient used to maintain the distance.
        /// </summary>
        public float Stiffness { get { return DistanceJoint_GetStiffness(Ptr); } set { DistanceJoint_SetStiffness(Ptr, value); } }
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void DistanceJoint_SetDamping(IntPtr joint, float damping);
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern float DistanceJoint_GetDamping(IntPtr joint);
        /// <summary>
        /// A damping coefficient used to damp the distance spring
        /// </summary>
        public float Damping { get { return DistanceJoint_GetDamping(Ptr); } set { DistanceJoint_SetDamping(Ptr, value); } }
        /// <summary>
        /// Flags cross as ushort, so pxDistanceJointFlags values above 0xFFFF are truncated by the
        /// cast.
        /// </summary>
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void DistanceJoint_SetDistanceJointFlags(IntPtr joint, ushort flags);
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void DistanceJoint_SetDistanceJointFlag(IntPtr joint, ushort flag, bool value);
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern ushort DistanceJoint_GetDistanceJointFlags(IntPtr joint);
        /// <summary>
        /// Set this property to <see cref="pxDistanceJointFlags.Spring"/> to enable the spring force
        /// </summary>
        public pxDistanceJointFlags DistanceJointFlags { get { return (pxDistanceJointFlags)DistanceJoint_GetDistanceJointFlags(Ptr); } set { DistanceJoint_SetDistanceJointFlags(Ptr, (ushort)value); } }

        /// <summary>
        /// Changes a single flag and leaves the other bits of DistanceJointFlags as they are. The
        /// property setter, by contrast, replaces the whole mask.
        /// </summary>
        public void SetDistanceJointFlag(pxDistanceJointFlags flag, bool value) { DistanceJoint_SetDistanceJointFlag(Ptr, (ushort)flag, value); }

        /// <summary>
        /// A null actor is passed as IntPtr.Zero, which asks the native side to attach that end to
        /// the world frame.
        /// </summary>
        public pxDistanceJoint(pxRigidActor actor0, ksVector3 position0, ksQuaternion rotation0, pxRigidActor actor1, ksVector3 position1, ksQuaternion rotation1)
        { SetUnmanagedPtr(pxPhysics.CreateDistanceJoint(actor0 != null ? actor0.Ptr : IntPtr.Zero, ref position0, ref rotation0, actor1 != null ? actor1.Ptr : IntPtr.Zero, ref position1, ref rotation1), Release); }
        /// <summary>
        /// Bound to DistanceJoint_Release and registered with the pointer so the native joint is
        /// freed through the matching export.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "DistanceJoint_Release", CallingConvention = CallingConvention.Cdecl)]
        static extern void Release(IntPtr joint);
    }
}

namespace VALSANO.Reactor.Server.PhysX
{
    /// <summary>
    /// A set of rules controlling how pxRigidActor interacts with other objects
    /// </summary>
    public struct pxFilter
    {
        /// <summary>
        /// Value 0 is documented as reserved for groups. The constructor and setter do not check
        /// for it.
        /// </summary>
        uint m_groups;
        uint m_eventGroups;
        uint m_collisionGroups;
        uint m_collisionFlags;

        /// <summary>
        /// The default filter, used when creating a new shape. Belongs to all groups and collides with all groups.
        /// </summary>
        public static pxFilter Default { get { return m_default; } }

        /// <summary>
        /// Constructs a new filter based on 4 bitmasks
        /// </summary>
        /// <param name="groups">Bitmask uniquely identifying the groups this object belongs to. Value 0 is reserved.</param>
        /// <param name="eventGroups">Bitmask uniquely identifying the events of this object.</param>
        /// <param name="collisionGroups">Bitmask specifying the groups this object can collide with.</param>
        /// <param name="collisionFlags">Bitmask specifying additional flags like suppress-constraint-based collisions.</param>
        public pxFilter(uint groups, uint eventGroups, uint collisionGroups, uint collisionFlags)
        {
            // The fields are plain copies. pxFilter is a struct, so changing a copy never affects
            // the filter held elsewhere.
            m_groups = groups;
            m_eventGroups = eventGroups;
            m_collisionGroups = collisionGroups;
            m_collisionFlags = collisionFlags;
        }

        /// <summary>
        /// Bitmask uniquely identifying the groups this object belongs to. Value 0 is reserved
        /// </summary>
        public uint Groups { get { return m_groups; } set { m_groups = value; } }

        /// <summary>
        /// Bitmask uniquely identifying the events of this object.
        /// </summary>
        public uint EventGroups { get { return m_eventGroups; } set { m_eventGroups = value; } }

        /// <summary>
        /// Bitmask specifying the groups this object can collide with
        /// </summary>
        public uint CollisionGroups { get { return m_collisionGroups; } set { m_collisionGroups = value; } }

        /// <summary>
        /// Bitmask specifying additional flags like suppress-constraint-based collisions
        /// </summary>
        public uint CollisionFlags { get { return m_collisionFlags; } set { m_collisionFlags = value; } }

        /// <summary>
        /// Whether all members are zero, and the filter is effectively ignored
        /// </summary>
        public bool IsNull { get { return m_groups == 0 && m_eventGroups == 0 && m_collisionGroups == 0 && m_collisionFlags == 0; } }

        /// <summary>
        /// Belongs to every group, raises no event groups, collides with every group, and has every
        /// collision flag set. Because groups is nonzero, IsNull is false for the default.
        /// </summary>
        private static pxFilter m_default = new pxFilter(0xFFFFFFFF, 0, 0xFFFFFFFF, 0xFFFFFFFF);
    }
}

namespace VALSANO.Reactor.Server.PhysX
{
    /// <summary>
    /// A joint which behaves in a similar way to where two elements are maintained with a fixed distance and orientation between each other
    /// </summary>
    public class pxFixedJoint : pxJoint
    {
        /// <summary>
        /// The value is forwarded unchanged to the native fixed joint. No range is enforced on the
        /// managed side.
        /// </summary>
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void FixedJoint_SetProjectionLinearTolerance(IntPtr joint, float tolerance);
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern float FixedJoint_GetProjectionLinearTolerance(IntPtr joint);
        /// <summary>
        /// The linear tolerance threshold for projection
        /// </summary>
        public float ProjectionLinearTolerance { get { return FixedJoint_GetProjectionLinearTolerance(Ptr); } set { FixedJoint_SetProjectionLinearTolerance(Ptr, value); } }
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void FixedJoint_SetProjectionAngularTolerance(IntPtr joint, float tolerance);
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern float FixedJoint_GetProjectionAngularTolerance(IntPtr joint);
        /// <summary>
        /// The angular tolerance threshold for projection
        /// </summary>
        public float ProjectionAngularTolerance { get { return FixedJoint_GetProjectionAngularTolerance(Ptr); } set { FixedJoint_SetProjectionAngularTolerance(Ptr, value); } }

        /// <summary>
        /// Create the native fixed joint
        /// </summary>
        /// <param name="actor0"></param>
        /// <param name="position0"></param>
        /// <param name="rotation0"></param>
        /// <param name="actor1"></param>
        /// <param name="position1"></param>
        /// <param name="rotation1"></param>
        public pxFixedJoint(pxRigidActor actor0, ksVector3 position0, ksQuaternion rotation0, pxRigidActor actor1, ksVector3 position1, ksQuaternion rotation1)
        { SetUnmanagedPtr(pxPhysics.CreateFixedJoint(actor0 != null ? actor0.Ptr : IntPtr.Zero, ref position0, ref rotation0, actor1 != null ? actor1.Ptr : IntPtr.Zero, ref position1, ref rotation1), Release); }
        /// <summary>
        /// Bound to FixedJoint_Release and registered as the destroy callback for the fixed joint
        /// pointer.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "FixedJoint_Release", CallingConvention = CallingConvention.Cdecl)]
        static extern void Release(IntPtr joint);
    }
}

namespace VALSANO.Reactor.Server.PhysX
{
    /// <summary>
    /// Base geometry wrapper
    /// </summary>
    public class pxGeometry : UnmanagedPtr
    {
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern byte Geometry_GetType(IntPtr geometry);
        /// <summary>
        /// The native byte is cast to pxGeometryTypes without a range check.
        /// </summary>
        public pxGeometryTypes Type { get { return (pxGeometryTypes)Geometry_GetType(Ptr); } }

        /// <summary>
        /// Computes depenetration vector and distance.
        /// </summary>
        /// <param name="direction"></param>
        /// <param name="depth"></param>
        /// <param name="geometry0"></param>
        /// <param name="position0"></param>
        /// <param name="rotation0"></param>
        /// <param name="geometry1"></param>
        /// <param name="position1"></param>
        /// <param name="rotation1"></param>
        /// <returns></returns>
        [DllImport("KSPhysX.dll", EntryPoint = "Geometry_ComputePenetration", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool ComputePenetration(ref ksVector3 direction, ref float depth, IntPtr geometry0, ref ksVector3 position0, ref ksQuaternion rotation0, IntPtr geometry1, ref ksVector3 position1, ref ksQuaternion rotation1);

        /// <summary>
        /// Returns the float reported by the native query. The result point is written into
        /// closestPoint, and the ref inputs are passed by address rather than copied.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "GeometryQuery_GetClosestPoint", CallingConvention = CallingConvention.Cdecl)]
        public static extern float GetClosestPoint(ref ksVector3 point, IntPtr geometry, ref ksVector3 position, ref ksQuaternion rotation, ref ksVector3 closestPoint);

        /// <summary>
        /// The result is written into bounds, and the caller supplies the storage.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "GeometryQuery_GetWorldBounds", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetWorldBounds(IntPtr geometry, ref ksVector3 position, ref ksQuaternion rotation, ref ksBounds bounds);
    }
}

namespace VALSANO.Reactor.Server.PhysX
{
    /// <summary>
    /// A sphere wrapper
    /// </summary>
    public class pxSphere : pxGeometry
    {
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr Geometry_CreateSphere(float radius);
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void Geometry_ReleaseSphere(IntPtr sphere);

        private float m_radius;
        /// <summary>
        /// The sphere radius
        /// </summary>
        public float Radius { get { return m_radius; } }

        /// <summary>
        /// The radius is kept on the managed side for Radius. It is never read back from native.
        /// </summary>
        public pxSphere(float radius) { m_radius = radius; SetUnmanagedPtr(Geometry_CreateSphere(radius), Geometry_ReleaseSphere); }
    }
}

namespace VALSANO.Reactor.Server.PhysX
{
    /// <summary>
    /// A box geometry wrapper
    /// </summary>
    public class pxBox : pxGeometry
    {
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr Geometry_CreateBox(ref ksVector3 extents);
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void Geometry_ReleaseBox(IntPtr box);

        private ksVector3 m_halfExtents;
        /// <summary>
        /// The half-extents for this box
        /// </summary>
        public ksVector3 HalfExtents { get { return m_halfExtents; } }

        /// <summary>
        /// The half-extents are stored before being passed by ref. The native side receives a
        /// pointer to the parameter copy, so later changes to m_halfExtents do not reach it.
        /// </summary>
        public pxBox(ksVector3 halfExtents) { m_halfExtents = halfExtents; SetUnmanagedPtr(Geometry_CreateBox(ref halfExtents), Geometry_ReleaseBox); }
    }
}

namespace VALSANO.Reactor.Server.PhysX
{
    /// <summary>
    /// A capsule geometry wrapper
    /// </summary>
    public class pxCapsule : pxGeometry
    {
        /// <summary>
        /// Rotation of 90 degrees about ksVector3.Forward. Nothing in this class applies it; other
        /// code in the assembly can use it to turn the native capsule onto the Y axis.
        /// </summary>
        internal static readonly ksQuaternion ALIGN_TO_Y_AXIS = ksQuaternion.FromAxisAngle(ksVector3.Forward, 90.0f);
        /// <summary>
        /// Rotation of 90 degrees about ksVector3.Up. Other code in the assembly can use it to turn
        /// the native capsule onto the Z axis.
        /// </summary>
        internal static readonly ksQuaternion ALIGN_TO_Z_AXIS = ksQuaternion.FromAxisAngle(ksVector3.Up, 90.0f);
        
        /// <summary>
        /// Only stored and exposed through Direction. It is not passed to the native create call,
        /// so the native capsule always has the same fixed orientation.
        /// </summary>
        public enum Axis : byte { X, Y, Z }

        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr Geometry_CreateCapsule(float radius, float halfHeight);
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void Geometry_ReleaseCapsule(IntPtr capsule);

        private float m_radius;
        private float m_halfHeight;
        private Axis m_axis;
        /// <summary>
        /// The capsule radius
        /// </summary>
        public float Radius { get { return m_radius; } }
        /// <summary>
        /// The capsule half-height
        /// </summary>
        public float HalfHeight { get { return m_halfHeight; } }
        /// <summary>
        /// The capsule axis
        /// </summary>
        public Axis Direction { get { return m_axis; } }

        /// <summary>
        /// The native half-height is clamped to at least 1e-5, but HalfHeight still returns the
        /// value passed in. For example, halfHeight 0 creates a native capsule with half-height
        /// 0.00001 while HalfHeight reports 0, and a negative value also becomes 1e-5 natively. The
        /// radius is passed through unchanged.
        /// </summary>
        public pxCapsule(float radius, float halfHeight, Axis axis) { m_radius = radius; m_halfHeight = halfHeight; m_axis = axis; SetUnmanagedPtr(Geometry_CreateCapsule(radius, System.Math.Max(halfHeight, 1e-5f)), Geometry_ReleaseCapsule); }
    }
}

namespace VALSANO.Reactor.Server.PhysX
{
    /// <summary>
    /// A plane geometry wrapper
    /// </summary>
    public class pxPlane : pxGeometry
    {
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr Geometry_CreatePlane();
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void Geometry_ReleasePlane(IntPtr plane);

        /// <summary>
        /// Takes no parameters. Where the plane lies is decided only by the position and rotation
        /// used with it.
        /// </summary>
        public pxPlane() { SetUnmanagedPtr(Geometry_CreatePlane(), Geometry_ReleasePlane); }
    }
}

namespace VALSANO.Reactor.Server.PhysX
{
    /// <summary>
    /// A convex mesh geometry wrapper
    /// </summary>
    public class pxConvexMesh : pxGeometry
    {
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr Geometry_CreateConvexMesh(IntPtr convexMesh, ref ksVector3 scale);
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void Geometry_ReleaseConvexMesh(IntPtr convexMesh);

        private pxConvexMeshData m_convexMeshData;
        private ksVector3 m_scale;

        /// <summary>
        /// The convex mesh data
        /// </summary>
        public pxConvexMeshData ConvexMeshData { get { return m_convexMeshData; } }

        /// <summary>
        /// The scale of the convex mesh
        /// </summary>
        public ksVector3 Scale { get { return m_scale; } }

        /// <summary>
        /// Create the convex mesh
        /// </summary>
        /// <param name="convexMeshData"></param>
        /// <param name="scale"></param>
        public pxConvexMesh(pxConvexMeshData convexMeshData, ksVector3 scale = default(ksVector3)) { m_scale = scale == ksVector3.Zero ? ksVector3.One : scale; m_convexMeshData = convexMeshData; SetUnmanagedPtr(Geometry_CreateConvexMesh(m_convexMeshData.Ptr, ref m_scale), Geometry_ReleaseConvexMesh); }
    }
}

namespace VALSANO.Reactor.Server.PhysX
{
    /// <summary>
    /// A triangle mesh geometry wrapper
    /// </summary>
    public class pxTriangleMesh : pxGeometry
    {
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr Geometry_CreateTriangleMesh(IntPtr triangleMesh, ref ksVector3 scale);
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void Geometry_ReleaseTriangleMesh(IntPtr triangleMesh);

        private pxTriangleMeshData m_triangleMeshData;
        private ksVector3 m_scale;

        /// <summary>
        /// The triangle mesh data
        /// </summary>
        public pxTriangleMeshData TriangleMeshData { get { return m_triangleMeshData; } }
        /// <summary>
        /// The scale of the triangle mesh
        /// </summary>
        public ksVector3 Scale { get { return m_scale; } }

        /// <summary>
        /// Create the triangle mesh
        /// </summary>
        /// <param name="triangleMeshData"></param>
        /// <param name="scale"></param>
        public pxTriangleMesh(pxTriangleMeshData triangleMeshData, ksVector3 scale = default(ksVector3)) { m_scale = scale == ksVector3.Zero ? ksVector3.One : scale; m_triangleMeshData = triangleMeshData; SetUnmanagedPtr(Geometry_CreateTriangleMesh(m_triangleMeshData.Ptr, ref m_scale), Geometry_ReleaseTriangleMesh); }
    }
}

namespace VALSANO.Reactor.Server.PhysX
{
    /// <summary>
    /// A height field geometry wrapper
    /// </summary>
    public class pxHeightField : pxGeometry
    {
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr Geometry_CreateHeightField(IntPtr heightField, ref ksVector3 scale);
        [DllImport("KSPhysX.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void Geometry_ReleaseHeightField(IntPtr heightField);

        private pxHeightFieldData m_heightFieldData;
        private ksVector3 m_scale;

        /// <summary>
        /// The height field data
        /// </summary>
        public pxHeightFieldData HeightFieldData { get { return m_heightFieldData; } }
        /// <summary>
        /// The scale of the height field
        /// </summary>
        public ksVector3 Scale { get { return m_scale; } }

        /// <summary>
        /// Create the height field geometry
        /// </summary>
        /// <param name="heightFieldData">The field data</param>
        /// <param name="scale">The scale of the field mesh. Defaults to one</param>
        public pxHeightField(pxHeightFieldData heightFieldData, ksVector3 scale = default(ksVector3)) { m_scale = scale == ksVector3.Zero ? ksVector3.One : scale; m_heightFieldData = heightFieldData; SetUnmanagedPtr(Geometry_CreateHeightField(m_heightFieldData.Ptr, ref m_scale), Geometry_ReleaseHeightField); }
    }
}
