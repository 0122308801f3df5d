/*
 * Wraps a native controller manager and creates capsule controllers from it. The constructor
 * registers the static native Release import as the release callback for the handle.
 * CreateCapsuleController clamps the height, asks the native side for a new controller, and wraps
 * the returned pointer. The resulting pxCapsuleController keeps a reference back to this manager.
 * The Controllers property exposes a HashSet for tracking controllers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace VALSANO.Reactor.Server.PhysX
{
    public class pxControllerManager : UnmanagedPtr
    {
        #region Imports
        #region Query
        [DllImport("KSPhysX.dll", EntryPoint = "ControllerManager_CreateCapsuleController", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CreateCapsuleController(IntPtr controllerManager, float slopeLimit, float stepOffset, float skinWidth, float radius, float height, IntPtr material);
        [DllImport("KSPhysX.dll", EntryPoint = "ControllerManager_SetOverlapRecoveryModule", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetOverlapRecoveryModule(IntPtr controllerManager, bool flag);

        [DllImport("KSPhysX.dll", EntryPoint = "ControllerManager_Release", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Release(IntPtr controllerManager);
        #endregion
        #endregion

        #region Fields
        private HashSet<pxCapsuleController> m_controllers = new HashSet<pxCapsuleController>(); 
        #endregion

        #region Constructor
        internal pxControllerManager(IntPtr unmanagedPtr) : base()
        {
            // The release callback is the native import itself, so releasing the handle passes the
            // pointer straight to ControllerManager_Release.
            SetUnmanagedPtr(unmanagedPtr, new ReleaseCallback(pxControllerManager.Release));
        }
        #endregion

        #region Properties
        public HashSet<pxCapsuleController> Controllers
        {
            get { return m_controllers; }
        }
        #endregion

        #region Methods
        public pxCapsuleController CreateCapsuleController(float slopeLimit, float stepOffset, float skinWidth, float radius, float height, pxMaterial material)
        {
            // The height is clamped to at least 1e-5 before creation. For example, 0 becomes 1e-5
            // and 1.8 is left unchanged, matching the clamp in pxCapsuleController.Height.
            height = Math.Max(height, 1e-5f);
            // material.Ptr is read directly, so a null material throws NullReferenceException
            // before any native call.
            return new pxCapsuleController(CreateCapsuleController(Ptr, slopeLimit, stepOffset, skinWidth, radius, height, material.Ptr), this);
        }

        public void SetOverlapRecoveryModule(bool flag)
        {
            SetOverlapRecoveryModule(Ptr, flag);
        }
        #endregion
    }
}
