/*
 * Wraps a native prismatic joint and exposes its state through properties that read and write it
 * via the native handle. The constructor creates the joint through pxPhysics.CreatePrismaticJoint
 * and passes the handle, together with the Release extern, to SetUnmanagedPtr. Every getter and
 * setter calls the native side on Ptr and caches nothing, so each value reflects the native joint
 * at the moment of the call. Flags travel as ushort bitmasks and are cast to and from
 * pxPrismaticJointFlags.
 */
using System;
using System.Runtime.InteropServices;

namespace VALSANO.Reactor.Server.PhysX
{
    public class pxPrismaticJoint : pxJoint
    {
        #region Internal DLL API calls

        /// <summary>
        /// Passed to SetUnmanagedPtr in the constructor as the function that frees this joint's
        /// native handle.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "PrismaticJoint_Release", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Release(nint joint);


        [DllImport("KSPhysX.dll", EntryPoint = "PrismaticJoint_GetPosition", CallingConvention = CallingConvention.Cdecl)]
        private static extern float GetPosition(nint joint);

        [DllImport("KSPhysX.dll", EntryPoint = "PrismaticJoint_GetVelocity", CallingConvention = CallingConvention.Cdecl)]
        private static extern float GetVelocity(nint joint);

        [DllImport("KSPhysX.dll", EntryPoint = "PrismaticJoint_GetLimit", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetLimit(nint joint, ref pxJointLinearLimitPair limit);

        [DllImport("KSPhysX.dll", EntryPoint = "PrismaticJoint_SetLimit", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetLimit(nint joint, ref pxJointLinearLimitPair limit);


        /// <summary>
        /// SetPrismaticJointFlags replaces the whole mask, while SetPrismaticJointFlag sets or
        /// clears a single bit.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "PrismaticJoint_SetPrismaticJointFlags", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetPrismaticJointFlags(nint joint, ushort flags);

        [DllImport("KSPhysX.dll", EntryPoint = "PrismaticJoint_SetPrismaticJointFlag", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetPrismaticJointFlag(nint joint, ushort flag, bool value);

        [DllImport("KSPhysX.dll", EntryPoint = "PrismaticJoint_GetPrismaticJointFlags", CallingConvention = CallingConvention.Cdecl)]
        private static extern ushort GetPrismaticJointFlags(nint joint);


        [DllImport("KSPhysX.dll", EntryPoint = "PrismaticJoint_SetProjectionLinearTolerance", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetProjectionLinearTolerance(nint joint, float tolerance);

        [DllImport("KSPhysX.dll", EntryPoint = "PrismaticJoint_GetProjectionLinearTolerance", CallingConvention = CallingConvention.Cdecl)]
        private static extern float GetProjectionLinearTolerance(nint joint);

        [DllImport("KSPhysX.dll", EntryPoint = "PrismaticJoint_SetProjectionAngularTolerance", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetProjectionAngularTolerance(nint joint, float tolerance);

        [DllImport("KSPhysX.dll", EntryPoint = "PrismaticJoint_GetProjectionAngularTolerance", CallingConvention = CallingConvention.Cdecl)]
        private static extern float GetProjectionAngularTolerance(nint joint);

        #endregion

        /// <summary>
        /// A null actor is passed to native code as IntPtr.Zero. Each point and orientation pair is
        /// that actor's joint frame. The constructor does not call pxPhysics.CheckEnabled, so it
        /// depends on Initialize having already run.
        /// </summary>
        public pxPrismaticJoint(pxRigidActor actorA, ksVector3 pointA, ksQuaternion orientationA,
            pxRigidActor actorB, ksVector3 pointB, ksQuaternion orientationB)
        {
            SetUnmanagedPtr(pxPhysics.CreatePrismaticJoint(actorA != null ? actorA.Ptr : IntPtr.Zero, ref pointA, ref orientationA,
                actorB != null ? actorB.Ptr : IntPtr.Zero, ref pointB, ref orientationB), Release);
        }

        /// <summary>
        /// Returns the displacement of the joint.
        /// </summary>
        public float Position
        {
            // Queried from native code on every access; nothing is cached.
            get { return GetPosition(Ptr); }
        }

        /// <summary>
        /// Returns the velocity for joint's displacement.
        /// </summary>
        public float Velocity
        {
            get { return GetVelocity(Ptr); }
        }

        public pxJointLinearLimitPair AngularLimitPair
        {
            // Each read starts from a default pxJointLinearLimitPair that the native call fills
            // in. A write passes the assigned copy by ref.
            get { var limit = new pxJointLinearLimitPair(); GetLimit(Ptr, ref limit); return limit; }
            set { SetLimit(Ptr, ref value); }
        }

        public pxPrismaticJointFlags PrismaticJointFlags
        {
            // The native ushort is cast straight to the enum, so any bits without a named flag are
            // kept in the value.
            get { return (pxPrismaticJointFlags)GetPrismaticJointFlags(Ptr); }
            set { SetPrismaticJointFlags(Ptr, (ushort)value); }
        }

        public void SetPrismaticJointFlag(pxPrismaticJointFlags flag, bool value)
        {
            // Changes only the given flag bit or bits, leaving the others as they are.
            SetPrismaticJointFlag(Ptr, (ushort)flag, value);
        }

        public float ProjectionLinearTolerance
        {
            get { return GetProjectionLinearTolerance(Ptr); }
            // Forwarded unchanged; the value is not range-checked on the managed side.
            set { SetProjectionLinearTolerance(Ptr, value); }
        }

        public float ProjectionAngularTolerance
        {
            get { return GetProjectionAngularTolerance(Ptr); }
            // Also forwarded unchanged to the native joint.
            set { SetProjectionAngularTolerance(Ptr, value); }
        }
    }
}
