/*
 * Wraps a native dynamic rigid body from KSPhysX.dll. The constructor creates the native object
 * through pxPhysics, hands its pointer and the Release import to SetUnmanagedPtr, then applies the
 * class-wide defaults. Every property and method after that forwards to a private P/Invoke import
 * together with the Ptr inherited from the base class. No body state is cached on the managed
 * side, so each read returns what the native body holds at that moment. Every call needs the
 * native pointer, so construction must have finished first.
 */
using System;
using System.Runtime.InteropServices;

namespace VALSANO.Reactor.Server.PhysX
{
    public class pxRigidDynamic : pxRigidBody
    {
        #region DLL Import

        /// <summary>
        /// Each EntryPoint string must match an export of KSPhysX.dll exactly, and each signature
        /// must match the native parameters under Cdecl. A mismatch only shows up at the first
        /// call, when the runtime binds the import.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "RigidDynamic_Release", CallingConvention = CallingConvention.Cdecl)]
        static extern void Release(IntPtr rigidBody);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidDynamic_GetKinematicTarget", CallingConvention = CallingConvention.Cdecl)]
        static extern void GetKinematicTarget(IntPtr rigidBody, ref ksVector3 position, ref ksQuaternion rotation);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidDynamic_SetKinematicTarget", CallingConvention = CallingConvention.Cdecl)]
        static extern void SetKinematicTarget(IntPtr rigidBody, ref ksVector3 position, ref ksQuaternion rotation);

        /// <summary>
        /// The return is marshalled as a single byte. Without U1, the default bool marshalling
        /// would read four bytes.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "RigidDynamic_IsSleeping", CallingConvention = CallingConvention.Cdecl)]   //Getter
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool GetIsSleeping(IntPtr rigidBody);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidDynamic_GetSleepThreshold", CallingConvention = CallingConvention.Cdecl)]   //Getter
        static extern float GetSleepThreshold(IntPtr rigidBody);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidDynamic_SetSleepThreshold", CallingConvention = CallingConvention.Cdecl)]   //Setter
        static extern float SetSleepThreshold(IntPtr rigidBody, float sleepThreshold);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidDynamic_GetStabilizationThreshold", CallingConvention = CallingConvention.Cdecl)]   //Getter
        static extern float GetStabilizationThreshold(IntPtr rigidBody);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidDynamic_SetStabilizationThreshold", CallingConvention = CallingConvention.Cdecl)]   //Setter 
        static extern void SetStabilizationThreshold(IntPtr rigidBody, float stabilizationThreshold);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidDynamic_GetRigidDynamicLockFlags", CallingConvention = CallingConvention.Cdecl)]   //Getter 
        static extern UInt16 GetRigidDynamicLockFlags(IntPtr rigidBody);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidDynamic_SetRigidDynamicLockFlags", CallingConvention = CallingConvention.Cdecl)]   //Setter
        static extern void SetRigidDynamicLockFlags(IntPtr rigidBody, byte flags);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidDynamic_SetRigidDynamicLockFlag", CallingConvention = CallingConvention.Cdecl)]   //Op ( set )
        static extern void SetRigidDynamicLockFlag(IntPtr rigidBody, UInt16 flag, bool value);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidDynamic_GetWakeCounter", CallingConvention = CallingConvention.Cdecl)]   
        static extern float GetWakeCounter(IntPtr rigidBody);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidDynamic_SetWakeCounter", CallingConvention = CallingConvention.Cdecl)]   
        static extern void SetWakeCounter(IntPtr rigidBody, float wakeCounter);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidDynamic_WakeUp", CallingConvention = CallingConvention.Cdecl)]   
        static extern void WakeUp(IntPtr rigidBody);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidDynamic_PutToSleep", CallingConvention = CallingConvention.Cdecl)]   
        static extern void PutToSleep(IntPtr rigidBody);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidDynamic_GetSolverIterationCounts", CallingConvention = CallingConvention.Cdecl)]   
        static extern void GetSolverIterationCounts(IntPtr rigidBody, ref uint positionIterations, ref uint velocityIterations);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidDynamic_SetSolverIteractionCounts", CallingConvention = CallingConvention.Cdecl)]   
        static extern float SetSolverIteractionCounts(IntPtr rigidBody, uint positionIterations, uint velocityIterations);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidDynamic_GetContactReportThreshold", CallingConvention = CallingConvention.Cdecl)]   
        static extern float GetContactReportThreshold(IntPtr rigidBody);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidDynamic_SetContactReportThreshold", CallingConvention = CallingConvention.Cdecl)]   
        static extern float SetContactReportThreshold(IntPtr rigidBody, float contactReportThreshold);
        #endregion

        public pxRigidDynamic()
        {
            // The native body is created first because every property set below goes through Ptr.
            // Release here resolves to the RigidDynamic_Release import, so that is the routine
            // paired with this pointer.
            SetUnmanagedPtr(pxPhysics.CreateRigidDynamic(System.IntPtr.Zero), Release);
            // Sleep notifications are switched on for every dynamic body when it is created.
            SetActorFlag(pxActorFlags.SEND_SLEEP_NOTIFIES, true);
            // These caps and thresholds come from static fields read at construction time.
            // Changing a default later affects only bodies created after the change.
            this.MaxLinearVelocity = pxRigidBody.DefaultMaxLinearSpeed;
            this.MaxAngularVelocity = pxRigidBody.DefaultMaxAngularSpeed;
            this.MaxDepenetrationVelocity = pxRigidBody.DefaultMaxDepenetrationSpeed;
            this.SleepThreshold = DefaultSleepThreshold;
            // With the shipped defaults, this requests 6 position iterations and 1 velocity
            // iteration for the body.
            this.SetSolverIteractionCounts(
                DefaultPositionIterations,
                DefaultVelocityIterations);
        }

        /// <summary>
        /// The target arrives in the caller's own variables through the refs.
        /// </summary>
        public void GetKinematicTarget(ref ksVector3 position, ref ksQuaternion rotation)
        {
            GetKinematicTarget(Ptr, ref position, ref rotation);
        }
        
        /// <summary>
        /// position and rotation are by-value copies, so passing them by ref to native code cannot
        /// change the caller's values.
        /// </summary>
        public void SetKinematicTarget(ksVector3 position, ksQuaternion rotation)
        {
            SetKinematicTarget(Ptr, ref position, ref rotation);
        }

        /// <summary>
        /// This field is public and writable, so any code can change the sleep threshold that
        /// bodies constructed after the change receive.
        /// </summary>
        public static float DefaultSleepThreshold = 0.005f;

        public bool IsSleeping
        {
            get { return GetIsSleeping(Ptr); }
        }

        public float SleepThreshold   
        {
            get { 
                return GetSleepThreshold(Ptr); 
            }
            set { 
                SetSleepThreshold(Ptr, value); }
        }

        public float StabilizationThreshold
        {
            get { return GetStabilizationThreshold(Ptr); }
            set { SetStabilizationThreshold(Ptr, value); }
        }

        public pxLockFlags LockFlags
        {
            get { return (pxLockFlags)GetRigidDynamicLockFlags(Ptr); }
            set { SetRigidDynamicLockFlags(Ptr, (byte)value); }
        }

        public void SetLockFlag(pxLockFlags flag, bool value)
        {
            SetRigidDynamicLockFlag(Ptr, (byte)flag, value);
        }

        public float WakeCounter
        {
            get { return GetWakeCounter(Ptr); }
            set { SetWakeCounter(Ptr, value); }
        }

        public void WakeUp()
        {
            WakeUp(Ptr);
        }

        public void PutToSleep()
        {
            PutToSleep(Ptr);
        }

        /// <summary>
        /// These fields are read only by the constructor. For example, setting
        /// DefaultPositionIterations to 8 makes later bodies start with 8 position iterations and 1
        /// velocity iteration.
        /// </summary>
        public static uint DefaultPositionIterations = 6;
        public static uint DefaultVelocityIterations = 1;

        /// <summary>
        /// The caller reads both counts from its ref arguments after the call returns.
        /// </summary>
        public void GetSolverIterationCounts(ref uint positionIterations, ref uint velocityIterations)
        {
            GetSolverIterationCounts(Ptr, ref positionIterations, ref velocityIterations);
        }

        /// <summary>
        /// The native return value is discarded. Use GetSolverIterationCounts to see what the body
        /// actually holds.
        /// </summary>
        public void SetSolverIteractionCounts(uint positionIterations, uint velocityIterations)
        {
            SetSolverIteractionCounts(Ptr, positionIterations, velocityIterations);
        }

        public float ContactReportThreshold
        {
            get { return GetContactReportThreshold(Ptr); }
            set { SetContactReportThreshold(Ptr, value); }
        }
    }
}
