/*
 * Managed handle for a native spherical joint that links two rigid actors. The constructor creates
 * it through pxPhysics.CreateSphericalJoint and registers the static SphericalJoint_Release import
 * as the release callback. Every property then forwards to a KSPhysX.dll export using the base
 * class pointer. Nothing is cached, so each read goes to the native joint.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace VALSANO.Reactor.Server.PhysX
{
    public class pxSphericalJoint : pxJoint
    {
        #region DLL

        /// <summary>
        /// Matches ReleaseCallback and is the overload the constructor hands to SetUnmanagedPtr.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "SphericalJoint_Release", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Release(IntPtr joint);

        /// <summary>
        /// Limit structs are passed by ref so the native side can fill or read them in place.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "SphericalJoint_GetLimitCone", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetLimitCone(IntPtr joint, ref pxJointLimitCone limit);

        [DllImport("KSPhysX.dll", EntryPoint = "SphericalJoint_SetLimitCone", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetLimitCone(IntPtr joint, ref pxJointLimitCone limit);

        [DllImport("KSPhysX.dll", EntryPoint = "SphericalJoint_GetSwingYAngle", CallingConvention = CallingConvention.Cdecl)]
        private static extern float GetSwingYAngle(IntPtr joint);

        [DllImport("KSPhysX.dll", EntryPoint = "SphericalJoint_GetSwingZAngle", CallingConvention = CallingConvention.Cdecl)]
        private static extern float GetSwingZAngle(IntPtr joint);

        [DllImport("KSPhysX.dll", EntryPoint = "SphericalJoint_SetSphericalJointFlags", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetSphericalJointFlags(IntPtr joint, ushort flags);

        [DllImport("KSPhysX.dll", EntryPoint = "SphericalJoint_SetSphericalJointFlag", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetSphericalJointFlag(IntPtr joint, ushort flag, bool value);

        [DllImport("KSPhysX.dll", EntryPoint = "SphericalJoint_GetSphericalJointFlags", CallingConvention = CallingConvention.Cdecl)]
        private static extern ushort GetSphericalJointFlags(IntPtr joint);

        [DllImport("KSPhysX.dll", EntryPoint = "SphericalJoint_SetProjectionLinearTolerance", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetProjectionLinearTolerance(IntPtr joint, float tolerance);

        [DllImport("KSPhysX.dll", EntryPoint = "SphericalJoint_GetProjectionLinearTolerance", CallingConvention = CallingConvention.Cdecl)]
        private static extern float GetProjectionLinearTolerance(IntPtr joint);

        #endregion

        /// <summary>
        /// Each actor comes with its own point and orientation; either actor may be null, in which
        /// case IntPtr.Zero is passed for it.
        /// </summary>
        public pxSphericalJoint(pxRigidActor actorA, ksVector3 pointA, ksQuaternion orientationA,
            pxRigidActor actorB, ksVector3 pointB, ksQuaternion orientationB)
        {
            SetUnmanagedPtr(pxPhysics.CreateSphericalJoint(
                    actorA != null ? actorA.Ptr : IntPtr.Zero, ref pointA, ref orientationA,
                    actorB != null ? actorB.Ptr : IntPtr.Zero, ref pointB, ref orientationB), Release);
        }

        public pxJointLimitCone LimitCone 
        {
            get
            {
                // Filled by the native call; editing the returned copy has no effect until it is
                // assigned back through the setter.
                pxJointLimitCone result = new pxJointLimitCone();
                GetLimitCone(Ptr, ref result);
                return result;
            }
            set => SetLimitCone(Ptr, ref value);
        }

        /// <summary>
        /// Both swing angles are read-only and are fetched from the native joint on every access.
        /// </summary>
        public float SwingYAngle
        {
            get => GetSwingYAngle(Ptr);
        }

        public float SwingZAngle
        {
            get => GetSwingZAngle(Ptr);
        }

        public pxSphericalJointFlags SphericalJointFlags
        {
            // Flags travel as a ushort, so only the low sixteen bits of a pxSphericalJointFlags
            // value survive the call.
            get => (pxSphericalJointFlags)GetSphericalJointFlags(Ptr);
            set => SetSphericalJointFlags(Ptr, (ushort)value);
        }
        
        /// <summary>
        /// Passes one flag with its value, rather than the whole set that SphericalJointFlags
        /// writes.
        /// </summary>
        public void SetSphericalJointFlag(pxSphericalJointFlags flag, bool value)
        {
            SetSphericalJointFlag(Ptr, (ushort)flag, value);
        }

        public float ProjectionLinearTolerance
        {
            get => GetProjectionLinearTolerance(Ptr);
            set => SetProjectionLinearTolerance(Ptr, value);
        }
    }

}
