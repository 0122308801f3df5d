/*
 * Wraps a native physics actor handle, forwarding each property read and write to a native export,
 * with the handle taken from Ptr. Enum values such as the actor type and the actor flags cross the
 * native boundary as single bytes and are cast on the managed side. The cast reinterprets the raw
 * byte, so the managed enum values must match the native ones. Nothing is cached, so every getter
 * makes a fresh native call and returns the state at that moment. A native scene pointer is mapped
 * back to its managed wrapper through Find.
 */
using System;
using System.Runtime.InteropServices;

namespace VALSANO.Reactor.Server.PhysX
{
    public class pxActor : UnmanagedPtr
    {
        #region Imports        
        #region Query
        [DllImport("KSPhysX.dll", EntryPoint = "Actor_GetEntityTransform", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GetEntityTransform(IntPtr rigidActor);
        [DllImport("KSPhysX.dll", EntryPoint = "Actor_SetEntityTransform", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetEntityTransform(IntPtr rigidActor, IntPtr entityTranform);
        [DllImport("KSPhysX.dll", EntryPoint = "Actor_GetType", CallingConvention = CallingConvention.Cdecl)]
        private static extern byte GetType(IntPtr actor);
        [DllImport("KSPhysX.dll", EntryPoint = "Actor_GetScene", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GetScene(IntPtr actor);
        [DllImport("KSPhysX.dll", EntryPoint = "Actor_GetWorldBounds", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetWorldBounds(IntPtr actor, ref ksBounds bounds);
        [DllImport("KSPhysX.dll", EntryPoint = "Actor_GetActorFlags", CallingConvention = CallingConvention.Cdecl)]
        private static extern byte GetActorFlags(IntPtr actor);
        [DllImport("KSPhysX.dll", EntryPoint = "Actor_SetActorFlags", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetActorFlags(IntPtr actor, byte flags);
        [DllImport("KSPhysX.dll", EntryPoint = "Actor_SetActorFlag", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetActorFlag(IntPtr actor, byte flag, bool value);
        [DllImport("KSPhysX.dll", EntryPoint = "Actor_GetDominanceGroup", CallingConvention = CallingConvention.Cdecl)]
        private static extern byte GetDominanceGroup(IntPtr actor);
        [DllImport("KSPhysX.dll", EntryPoint = "Actor_SetDominanceGroup", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetDominanceGroup(IntPtr actor, byte dominanceGroup);

        [DllImport("KSPhysX.dll", EntryPoint = "Actor_GetAggregate", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GetAggregate(IntPtr actor);
        #endregion

        #region Internal Methods
        /// <summary>
        /// The array is marshalled as a block of native pointers, and count tells the native side
        /// how many entries to read. Count should therefore not exceed actorPtrs.Length. The method
        /// is internal so that other classes in the assembly can update many actors in one call.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "Actor_UpdateActorTransforms", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void UpdateActorTransforms(IntPtr[] actorPtrs, int count);

        [DllImport("KSPhysX.dll", EntryPoint = "Actor_SetGlobalPose", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetGlobalPose(IntPtr actor, ref ksVector3 position, ref ksQuaternion rotation);
        #endregion
        #endregion
        
        #region Constructor
        public pxActor() : base() { }
        #endregion

        #region Properties
        /// <summary>
        /// This exposes the opaque native transform pointer unchanged and is kept internal.
        /// </summary>
        internal IntPtr EntityTransform
        {
            get { return GetEntityTransform(Ptr); }
            set { SetEntityTransform(Ptr, value); }                
        }

        public pxActorTypes ActorType
        {
            get { return (pxActorTypes)GetType(Ptr); }
        }

        public pxScene Scene
        {
            // The native scene pointer is resolved to its managed pxScene through Find on every
            // read.
            get { return Find<pxScene>(GetScene(Ptr)); }
        }

        public ksBounds WorldBounds
        {
            get
            {
                // The default-initialised struct is filled by the native call and returned by
                // value, so callers get their own copy.
                var worldBounds = new ksBounds();
                GetWorldBounds(Ptr, ref worldBounds);
                return worldBounds;
            }
        }

        public pxActorFlags ActorFlags
        {
            get { return (pxActorFlags)GetActorFlags(Ptr); }
            // The whole flag byte is replaced, so any flag not included in value is written as
            // cleared.
            set { SetActorFlags(Ptr, (byte)value); }
        }
        public void SetActorFlag(pxActorFlags flag, bool value)
        {
            SetActorFlag(Ptr, (byte)flag, value);
        }
        public bool GetActorFlag(pxActorFlags flag)
        {
            pxActorFlags actorFlags = (pxActorFlags)GetActorFlags(Ptr);
            // All bits in flag must be set for a true result. For example, a flag combining two
            // bits gives true only when both are set. A flag value of zero always yields true,
            // because x & 0 equals 0.
            return (actorFlags & flag) == flag;
        }

        public byte DominanceGroup
        {
            get { return GetDominanceGroup(Ptr); }
            set { SetDominanceGroup(Ptr, value); }
        }
        #endregion

        #region Methods
        /// <summary>
        /// The position and rotation are passed to the native import by ref so the structs are not
        /// marshalled as separate copies on the native side.
        /// </summary>
        public void SetGlobalPose(ksVector3 position, ksQuaternion rotation)
        {
            SetGlobalPose(Ptr, ref position, ref rotation);
        }
        #endregion
    }
}
