using System;
using System.Runtime.InteropServices;

namespace VALSANO.Reactor.Server.PhysX
{
    /// <summary>
    /// An actor with mass, velocity and forces: the base of dynamic bodies.
    /// </summary>
    public class pxRigidBody : pxRigidActor
    {
        #region DLL Import
        [DllImport("KSPhysX.dll", EntryPoint = "RigidBody_BuildAllMassProperties", CallingConvention = CallingConvention.Cdecl)]
        static extern void BuildAll(IntPtr[] rigidBodies, byte[] flags, int count);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidBody_BuildMassProperties", CallingConvention = CallingConvention.Cdecl)]
        static extern void BuildMassProperties(IntPtr rigidBody, byte flags);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidBody_AddForce", CallingConvention = CallingConvention.Cdecl)]
        static extern void AddForce(IntPtr rigidBody, ref ksVector3 force, byte mode, bool autowake);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidBody_AddForceAtPosition", CallingConvention = CallingConvention.Cdecl)]
        static extern void AddForceAtPosition(IntPtr rigidBody, ref ksVector3 force, ref ksVector3 position, byte mode, bool autowake);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidBody_AddTorque", CallingConvention = CallingConvention.Cdecl)]
        static extern void AddTorque(IntPtr rigidBody, ref ksVector3 torque, byte mode, bool autowake);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidBody_ClearForce", CallingConvention = CallingConvention.Cdecl)]
        static extern void ClearForce(IntPtr rigidBody, byte mode);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidBody_ClearTorque", CallingConvention = CallingConvention.Cdecl)]
        static extern void ClearTorque(IntPtr rigidBody, byte mode);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidBody_GetRigidBodyFlags", CallingConvention = CallingConvention.Cdecl)]
        static extern byte GetRigidBodyFlags(IntPtr rigidBody);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidBody_SetRigidBodyFlag", CallingConvention = CallingConvention.Cdecl)]
        static extern void SetRigidBodyFlag(IntPtr rigidBody, byte flag, bool value);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidBody_GetFloat", CallingConvention = CallingConvention.Cdecl)]
        static extern float GetFloat(IntPtr rigidBody, int property);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidBody_SetFloat", CallingConvention = CallingConvention.Cdecl)]
        static extern void SetFloat(IntPtr rigidBody, int property, float value);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidBody_GetVector", CallingConvention = CallingConvention.Cdecl)]
        static extern void GetVector(IntPtr rigidBody, int property, ref ksVector3 value);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidBody_SetVector", CallingConvention = CallingConvention.Cdecl)]
        static extern void SetVector(IntPtr rigidBody, int property, ref ksVector3 value);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidBody_GetCMassLocalPose", CallingConvention = CallingConvention.Cdecl)]
        static extern void GetCenterOfMassLocalPose(IntPtr rigidBody, ref ksVector3 position, ref ksQuaternion rotation);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidBody_SetCMassLocalPose", CallingConvention = CallingConvention.Cdecl)]
        static extern void SetCenterOfMassLocalPose(IntPtr rigidBody, ref ksVector3 position, ref ksQuaternion rotation);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidBody_SetMassAndUpdateInertiaTensor", CallingConvention = CallingConvention.Cdecl)]
        static extern void SetMassAndUpdateInertiaTensor(IntPtr rigidBody, float mass);
        #endregion

        // Property codes shared with the native library's RigidBody_Get/Set functions.
        private const int MASS = 0, LINEAR_DAMPING = 1, ANGULAR_DAMPING = 2, MAX_LINEAR_VELOCITY = 3,
            MAX_ANGULAR_VELOCITY = 4, MAX_DEPENETRATION_VELOCITY = 5;
        private const int LINEAR_VELOCITY = 0, ANGULAR_VELOCITY = 1, MASS_SPACE_INERTIA_TENSOR = 2;

        public static float DefaultMaxLinearSpeed = float.MaxValue;
        public static float DefaultMaxAngularSpeed = 100f;
        public static float DefaultMaxDepenetrationSpeed = float.MaxValue;

        /// <summary>
        /// Rebuilds the mass properties of several bodies at once. Each flag byte has bit 1 for
        /// the inertia tensor and bit 2 for the center of mass.
        /// </summary>
        internal static void BuildAllMassProperties(IntPtr[] rigidBodies, byte[] flags, int count)
        {
            BuildAll(rigidBodies, flags, count);
        }

        public void BuildMassProperties(bool inertiaTensor, bool centerOfMass)
        {
            BuildMassProperties(Ptr, (byte)((inertiaTensor ? 1 : 0) | (centerOfMass ? 2 : 0)));
        }

        /// <summary>The native force mode for a ksForceMode; mass-scaled modes are converted by the caller.</summary>
        private static byte ToNative(ksForceMode mode)
        {
            switch (mode)
            {
                case ksForceMode.IMPULSE: return (byte)pxForceMode.IMPULSE;
                case ksForceMode.ACCELERATION: return (byte)pxForceMode.ACCELERATION;
                case ksForceMode.VELOCITY: return (byte)pxForceMode.VELOCITY_CHANGE;
                default: return (byte)pxForceMode.FORCE;
            }
        }

        public void AddForce(ksVector3 force, ksForceMode mode, bool autowake)
        {
            AddForce(Ptr, ref force, ToNative(mode), autowake);
        }

        public void AddForceAtPosition(ksVector3 force, ksVector3 position, ksForceMode mode, bool autowake)
        {
            AddForceAtPosition(Ptr, ref force, ref position, ToNative(mode), autowake);
        }

        public void AddTorque(ksVector3 torque, ksForceMode mode, bool autowake)
        {
            AddTorque(Ptr, ref torque, ToNative(mode), autowake);
        }

        public void ClearForce(pxForceMode mode)
        {
            ClearForce(Ptr, (byte)mode);
        }

        public void ClearTorque(pxForceMode mode)
        {
            ClearTorque(Ptr, (byte)mode);
        }

        public bool GetRigidBodyFlag(pxRigidBodyFlags flag)
        {
            return ((pxRigidBodyFlags)GetRigidBodyFlags(Ptr) & flag) == flag;
        }

        public void SetRigidBodyFlag(pxRigidBodyFlags flag, bool value)
        {
            SetRigidBodyFlag(Ptr, (byte)flag, value);
        }

        public float Mass
        {
            get { return GetFloat(Ptr, MASS); }
            set { SetFloat(Ptr, MASS, value); }
        }

        public float LinearDamping
        {
            get { return GetFloat(Ptr, LINEAR_DAMPING); }
            set { SetFloat(Ptr, LINEAR_DAMPING, value); }
        }

        public float AngularDamping
        {
            get { return GetFloat(Ptr, ANGULAR_DAMPING); }
            set { SetFloat(Ptr, ANGULAR_DAMPING, value); }
        }

        public float MaxLinearVelocity
        {
            get { return GetFloat(Ptr, MAX_LINEAR_VELOCITY); }
            set { SetFloat(Ptr, MAX_LINEAR_VELOCITY, value); }
        }

        public float MaxAngularVelocity
        {
            get { return GetFloat(Ptr, MAX_ANGULAR_VELOCITY); }
            set { SetFloat(Ptr, MAX_ANGULAR_VELOCITY, value); }
        }

        public float MaxDepenetrationVelocity
        {
            get { return GetFloat(Ptr, MAX_DEPENETRATION_VELOCITY); }
            set { SetFloat(Ptr, MAX_DEPENETRATION_VELOCITY, value); }
        }

        public ksVector3 LinearVelocity
        {
            get { ksVector3 value = ksVector3.Zero; GetVector(Ptr, LINEAR_VELOCITY, ref value); return value; }
            set { SetVector(Ptr, LINEAR_VELOCITY, ref value); }
        }

        public ksVector3 AngularVelocity
        {
            get { ksVector3 value = ksVector3.Zero; GetVector(Ptr, ANGULAR_VELOCITY, ref value); return value; }
            set { SetVector(Ptr, ANGULAR_VELOCITY, ref value); }
        }

        public ksVector3 MassSpaceInertiaTensor
        {
            get { ksVector3 value = ksVector3.Zero; GetVector(Ptr, MASS_SPACE_INERTIA_TENSOR, ref value); return value; }
            set { SetVector(Ptr, MASS_SPACE_INERTIA_TENSOR, ref value); }
        }

        public void GetCenterOfMassLocalPose(ref ksVector3 position, ref ksQuaternion rotation)
        {
            GetCenterOfMassLocalPose(Ptr, ref position, ref rotation);
        }

        public void SetCenterOfMassLocalPose(ksVector3 position, ksQuaternion rotation)
        {
            SetCenterOfMassLocalPose(Ptr, ref position, ref rotation);
        }

        public void SetMassAndUpdateInertiaTensor(float mass)
        {
            SetMassAndUpdateInertiaTensor(Ptr, mass);
        }
    }
}
