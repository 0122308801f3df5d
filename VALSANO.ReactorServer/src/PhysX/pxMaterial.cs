/*
 * Wraps one native material from KSPhysX.dll: the constructor gets a handle from
 * pxPhysics.CreateMaterial and registers the native Release routine with it through
 * SetUnmanagedPtr, and each property then forwards straight to a native getter or setter on Ptr.
 * No value is cached on the managed side, so a read reflects what the native material currently
 * holds, including changes made through other references to the same handle.
 */
using System;
using System.Runtime.InteropServices;

namespace VALSANO.Reactor.Server.PhysX
{
    public sealed class pxMaterial : UnmanagedPtr
    {
        #region Native Methods

        /// <summary>
        /// Public and static so it can be handed to SetUnmanagedPtr as the release routine; it
        /// takes the raw pointer rather than this wrapper.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "Material_Release", CallingConvention = CallingConvention.Cdecl)]
        public extern static void Release(IntPtr material);

        [DllImport("KSPhysX.dll", EntryPoint = "Material_GetStaticFriction", CallingConvention = CallingConvention.Cdecl)]
        private extern static float GetStaticFriction(IntPtr material);
        [DllImport("KSPhysX.dll", EntryPoint = "Material_SetStaticFriction", CallingConvention = CallingConvention.Cdecl)]
        private extern static void SetStaticFriction(IntPtr material, float staticFriction);

        [DllImport("KSPhysX.dll", EntryPoint = "Material_GetDynamicFriction", CallingConvention = CallingConvention.Cdecl)]
        private extern static float GetDynamicFriction(IntPtr material);
        [DllImport("KSPhysX.dll", EntryPoint = "Material_SetDynamicFriction", CallingConvention = CallingConvention.Cdecl)]
        private extern static void SetDynamicFriction(IntPtr material, float dynamicFriction);

        [DllImport("KSPhysX.dll", EntryPoint = "Material_GetRestitution", CallingConvention = CallingConvention.Cdecl)]
        private extern static float GetRestitution(IntPtr material);
        [DllImport("KSPhysX.dll", EntryPoint = "Material_SetRestitution", CallingConvention = CallingConvention.Cdecl)]
        private extern static void SetRestitution(IntPtr material, float restitution);

        /// <summary>
        /// Combine modes cross the boundary as a single byte and are cast to and from
        /// pxMaterialCombineMode in the properties below, so a mode value above 255 would be
        /// truncated by the (byte) cast on the way in.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "Material_GetFrictionCombineMode", CallingConvention = CallingConvention.Cdecl)]
        private extern static byte GetFrictionCombineMode(IntPtr material);
        [DllImport("KSPhysX.dll", EntryPoint = "Material_SetFrictionCombineMode", CallingConvention = CallingConvention.Cdecl)]
        private extern static void SetFrictionCombineMode(IntPtr material, byte combineMode);

        [DllImport("KSPhysX.dll", EntryPoint = "Material_GetRestitutionCombineMode", CallingConvention = CallingConvention.Cdecl)]
        private extern static byte GetRestitutionCombineMode(IntPtr material);
        [DllImport("KSPhysX.dll", EntryPoint = "Material_SetRestitutionCombineMode", CallingConvention = CallingConvention.Cdecl)]
        private extern static void SetRestitutionCombineMode(IntPtr material, byte combineMode);

        #endregion

        /// <summary>
        /// Defaults give 0.6 for both static and dynamic friction, zero restitution and averaging
        /// for both combine modes; all five values go to the native create call in one step.
        /// </summary>
        public pxMaterial(float staticFriction = 0.6f, float dynamicFriction = 0.6f, float restitution = 0.0f,
            pxMaterialCombineMode frictionCombine = pxMaterialCombineMode.AVERAGE, pxMaterialCombineMode restitutionCombine = pxMaterialCombineMode.AVERAGE)
        {
            SetUnmanagedPtr(pxPhysics.CreateMaterial(staticFriction, dynamicFriction, restitution, frictionCombine, restitutionCombine), Release);
        }

        public float StaticFriction
        {
            get { return GetStaticFriction(Ptr); }
            set { SetStaticFriction(Ptr, value); }
        }

        public float DynamicFriction
        {
            get { return GetDynamicFriction(Ptr); }
            set { SetDynamicFriction(Ptr, value); }
        }

        public float Restitution
        {
            get { return GetRestitution(Ptr); }
            set { SetRestitution(Ptr, value); }
        }

        public pxMaterialCombineMode FrictionCombineMode
        {
            // A byte the enum does not name still casts without error and comes back as an unnamed
            // pxMaterialCombineMode value.
            get { return (pxMaterialCombineMode)GetFrictionCombineMode(Ptr); }
            set { SetFrictionCombineMode(Ptr, (byte)value); }
        }

        public pxMaterialCombineMode RestitutionCombineMode
        {
            get { return (pxMaterialCombineMode)GetRestitutionCombineMode(Ptr); }
            set { SetRestitutionCombineMode(Ptr, (byte)value); }
        }
    }
}
