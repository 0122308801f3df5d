/*
 * Wraps a native capsule character controller, forwarding geometry, movement and filter settings
 * to native exports through the handle in Ptr. The constructor registers Release as the release
 * callback and wraps the controller's native shape. It also keeps a managed copy of the capsule
 * geometry in m_pxCapsule. Radius, Height and Resize rebuild that copy after changing the size, so
 * it follows the native geometry. Vectors and filter data are exchanged through ref structs that
 * the native side fills. Collision hits are read from native memory as an array of structs and
 * copied into a managed list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace VALSANO.Reactor.Server.PhysX
{
    public sealed class pxCapsuleController : UnmanagedPtr
    {
        #region Imports
        #region Query
        /// <summary>
        /// This frees the native controller and is the last native step of Release.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "CC_Release", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ReleaseCapsuleController(IntPtr controller);

        [DllImport("KSPhysX.dll", EntryPoint = "CC_GetShapePtr", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GetShapePtr(IntPtr controller);
        /// <summary>
        /// Radius and half height both come back through ref parameters. CloneCapsuleGeometry is
        /// the only caller.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "CC_GetCapsuleGeometry", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetCapsuleGeometry(IntPtr controller, ref float radius, ref float halfHeight);
        [DllImport("KSPhysX.dll", EntryPoint = "CC_GetRadius", CallingConvention = CallingConvention.Cdecl)]
        private static extern float GetRadius(IntPtr controller);
        [DllImport("KSPhysX.dll", EntryPoint = "CC_SetRadius", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetRadius(IntPtr controller, float radius);
        [DllImport("KSPhysX.dll", EntryPoint = "CC_GetHeight", CallingConvention = CallingConvention.Cdecl)]
        private static extern float GetHeight(IntPtr controller);
        [DllImport("KSPhysX.dll", EntryPoint = "CC_SetHeight", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetHeight(IntPtr controller, float height);
        /// <summary>
        /// Resize takes only a height. The public Resize refreshes the geometry copy afterwards.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "CC_Resize", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Resize(IntPtr controller, float height);

        [DllImport("KSPhysX.dll", EntryPoint = "CC_GetSlopeLimit", CallingConvention = CallingConvention.Cdecl)]
        private static extern float GetSlopeLimit(IntPtr controller);
        [DllImport("KSPhysX.dll", EntryPoint = "CC_SetSlopeLimit", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetSlopeLimit(IntPtr controller, float slopeLimit);
        [DllImport("KSPhysX.dll", EntryPoint = "CC_GetContactOffset", CallingConvention = CallingConvention.Cdecl)]
        private static extern float GetContactOffset(IntPtr controller);
        [DllImport("KSPhysX.dll", EntryPoint = "CC_SetContactOffset", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetContactOffset(IntPtr controller, float contactOffset);
        [DllImport("KSPhysX.dll", EntryPoint = "CC_GetStepOffset", CallingConvention = CallingConvention.Cdecl)]
        private static extern float GetStepOffset(IntPtr controller);
        [DllImport("KSPhysX.dll", EntryPoint = "CC_SetStepOffset", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetStepOffset(IntPtr controller, float stepOffset);
        [DllImport("KSPhysX.dll", EntryPoint = "CC_GetClimbingMode", CallingConvention = CallingConvention.Cdecl)]
        private static extern byte GetClimbingMode(IntPtr controller);
        [DllImport("KSPhysX.dll", EntryPoint = "CC_SetClimbingMode", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetClimbingMode(IntPtr controller, byte climbingMode);
        [DllImport("KSPhysX.dll", EntryPoint = "CC_GetNonWalkableMode", CallingConvention = CallingConvention.Cdecl)]
        private static extern byte GetNonWalkableMode(IntPtr controller);
        [DllImport("KSPhysX.dll", EntryPoint = "CC_SetNonWalkableMode", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetNonWalkableMode(IntPtr controller, byte nonWalkableMode);
        [DllImport("KSPhysX.dll", EntryPoint = "CC_GetFootPosition", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetFootPosition(IntPtr controller, ref ksVector3 footPosition);
        [DllImport("KSPhysX.dll", EntryPoint = "CC_SetFootPosition", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetFootPosition(IntPtr controller, ref ksVector3 footPosition);
        [DllImport("KSPhysX.dll", EntryPoint = "CC_GetPosition", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetPosition(IntPtr controller, ref ksVector3 position);
        [DllImport("KSPhysX.dll", EntryPoint = "CC_SetPosition", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetPosition(IntPtr controller, ref ksVector3 position);
        [DllImport("KSPhysX.dll", EntryPoint = "CC_GetUpDirection", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetUpDirection(IntPtr controller, ref ksVector3 up);
        [DllImport("KSPhysX.dll", EntryPoint = "CC_SetUpDirection", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetUpDirection(IntPtr controller, ref ksVector3 up);

        [DllImport("KSPhysX.dll", EntryPoint = "CC_Move", CallingConvention = CallingConvention.Cdecl)]
        private static extern byte Move(IntPtr controller, ref ksVector3 displacement, float minDistance, float elapsedTime);

        [DllImport("KSPhysX.dll", EntryPoint = "CC_GetFilterData", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetFilterData(IntPtr controller, ref pxFilter filter);
        [DllImport("KSPhysX.dll", EntryPoint = "CC_SetFilterData", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetFilterData(IntPtr controller, ref pxFilter filter);

        [DllImport("KSPhysX.dll", EntryPoint = "CC_GetShapeContactOffset", CallingConvention = CallingConvention.Cdecl)]
        private static extern float GetShapeContactOffset(IntPtr controller);
        [DllImport("KSPhysX.dll", EntryPoint = "CC_SetShapeContactOffset", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetShapeContactOffset(IntPtr controller, float contactOffset);

        [DllImport("KSPhysX.dll", EntryPoint = "CC_SetDetectCollisions", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetDetectCollisions(IntPtr controller, bool detectCollisions);

        [DllImport("KSPhysX.dll", EntryPoint = "CC_ClearControllerHits", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ClearControllerHits(IntPtr controller);
        [DllImport("KSPhysX.dll", EntryPoint = "CC_GetControllerHits", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GetControllerHits(IntPtr controller, ref uint hitCount);
        #endregion
        #endregion

        #region Fields
        /// <summary>
        /// This is the manager that created the controller. Release sets it to null.
        /// </summary>
        private pxControllerManager m_physXControllerManager;

        /// <summary>
        /// This wraps the native shape obtained from the controller at construction.
        /// </summary>
        private pxShape m_pxShape;
        /// <summary>
        /// This is a managed copy of the capsule geometry, replaced whenever CloneCapsuleGeometry
        /// runs.
        /// </summary>
        private pxCapsule m_pxCapsule;
        #endregion

        #region Constructor
        /// <summary>
        /// SetUnmanagedPtr must run before CloneCapsuleGeometry, because that method reads Ptr.
        /// GetShapePtr uses the raw argument, so its place in the order does not depend on Ptr.
        /// </summary>
        internal pxCapsuleController(IntPtr capsuleControllerPtr, pxControllerManager controllerManager) : base()
        {
            m_physXControllerManager = controllerManager;
            SetUnmanagedPtr(capsuleControllerPtr, new ReleaseCallback(Release));
            m_pxShape = new pxShape(GetShapePtr(capsuleControllerPtr));
            
            CloneCapsuleGeometry();
        }
        /// <summary>
        /// The managed capsule and shape are released first, then the native controller, then the
        /// manager reference. Null checks with reset fields make the two wrapper releases happen at
        /// most once.
        /// </summary>
        public void Release(IntPtr scenePtr)
        {
            if (m_pxCapsule != null)
            {
                m_pxCapsule.Release();
                m_pxCapsule = null;
            }
            if (m_pxShape != null)
            {
                m_pxShape.Release();
                m_pxShape = null;
            }
            // The pointer supplied as the parameter is released, not Ptr, so this releases
            // whatever pointer the callback is invoked with.
            ReleaseCapsuleController(scenePtr);
            m_physXControllerManager = null;
        }
        #endregion

        #region Properties
        internal pxShape Shape
        {
            get { return m_pxShape; }
        }
        internal pxCapsule Capsule
        {
            get { return m_pxCapsule; }
        }

        public pxControllerManager ControllerManager
        {
            get { return m_physXControllerManager; }
        }

        public float Radius
        {
            get { return GetRadius(Ptr); }
            set 
            { 
                SetRadius(Ptr, value);
                // The geometry is re-read after setting the radius, so m_pxCapsule holds whatever
                // value the native side actually stored.
                CloneCapsuleGeometry();
            }
        }

        public float Height
        {
            get { return GetHeight(Ptr); }
            set 
            {
                // The height is clamped to be at least 1e-5. For example, setting 0 or -2 stores
                // 1e-5, while 1.8 is stored unchanged. pxControllerManager.CreateCapsuleController
                // applies the same clamp.
                value = Math.Max(value, 1e-5f);
                SetHeight(Ptr, value); 
                CloneCapsuleGeometry();
            }
        }
        /// <summary>
        /// Unlike the Height setter, this passes height without clamping, then refreshes the
        /// managed geometry copy.
        /// </summary>
        public void Resize(float height)
        {
            Resize(Ptr, height);
            CloneCapsuleGeometry();
        }

        public float SlopeLimit
        {
            get { return GetSlopeLimit(Ptr); }
            // Slope, contact offset, step offset and the two modes do not change the capsule's
            // size, so these setters skip CloneCapsuleGeometry.
            set { SetSlopeLimit(Ptr, value); }
        }
        public float ContactOffset
        {
            get { return GetContactOffset(Ptr); }
            set { SetContactOffset(Ptr, value); }
        }
        public float StepOffset
        {
            get { return GetStepOffset(Ptr); }
            set { SetStepOffset(Ptr, value); }
        }
        public pxCCTClimbingMode ClimbingMode
        {
            get { return (pxCCTClimbingMode)GetClimbingMode(Ptr); }
            // The modes cross the boundary as bytes, so each enum's values must match the native
            // codes.
            set { SetClimbingMode(Ptr, (byte)value); }
        }
        public pxCCTNonWalkableMode NonWalkableMode
        {
            get { return (pxCCTNonWalkableMode)GetNonWalkableMode(Ptr); }
            set { SetNonWalkableMode(Ptr, (byte)value); }
        }
        public ksVector3 FootPosition
        {
            get
            {
                var footPosition = new ksVector3();
                GetFootPosition(Ptr, ref footPosition);
                return footPosition;
            }
            // The setter passes its own value copy by ref, so the caller's vector is not modified.
            set { SetFootPosition(Ptr, ref value); }
        }
        public ksVector3 Position
        {
            get 
            {
                // The zeroed vector is filled by the native call and returned by value.
                var position = new ksVector3();
                GetPosition(Ptr, ref position); 
                return position; 
            }
            set { SetPosition(Ptr, ref value); }
        }
        public ksVector3 UpDirection
        {
            get 
            {
                var upDirection = new ksVector3();
                GetUpDirection(Ptr, ref upDirection);
                return upDirection; 
            }
            set { SetUpDirection(Ptr, ref value); }
        }
        #endregion

        #region Methods        
        /// <summary>
        /// The displacement is a copy, so the native call cannot alter the caller's vector.
        /// minDistance and elapsedTime pass straight through.
        /// </summary>
        public pxCCTMoveFlag Move(ksVector3 displacement, float minDistance, float elapsedTime)
        {
            return (pxCCTMoveFlag)Move(Ptr, ref displacement, minDistance, elapsedTime);
        }

        public pxFilter GetQueryFilter()
        {
            // The default pxFilter is filled by the native side and returned as a copy.
            var filter = new pxFilter();
            GetFilterData(Ptr, ref filter);
            return filter;
        }

        public void SetQueryFilter(pxFilter filter)
        {
            SetFilterData(Ptr, ref filter);
        }

        /// <summary>
        /// This calls the same native pair as the ContactOffset property, so the two are
        /// interchangeable.
        /// </summary>
        public float GetContactOffset()
        {
            return GetContactOffset(Ptr);
        }
        public void SetContactOffset(float contactOffset)
        {
            SetContactOffset(Ptr, contactOffset);
        }

        /// <summary>
        /// The bool is marshalled with the default P/Invoke rule for bool, which is a 4-byte Win32
        /// BOOL.
        /// </summary>
        public void SetDetectCollisions(bool detectCollisions)
        {
            SetDetectCollisions(Ptr, detectCollisions);
        }

        public void ClearControllerHits() { ClearControllerHits(Ptr); }
        /// <summary>
        /// When hitCount is 0, the native pointer is never read and an empty list is returned. Each
        /// record is read at base + i * structSize. For example, with a struct size of 40, the
        /// third hit (i = 2) is read at base + 80. The list holds copies, so later native changes
        /// do not affect it. The pointers inside each record are resolved through Find only when a
        /// property is accessed.
        /// </summary>
        public List<pxCharacterControllerHit> GetControllerHits()
        {           
            var controllerHits = new List<pxCharacterControllerHit>();
            uint hitCount = 0;
            var controllerHitsPtr = GetControllerHits(Ptr, ref hitCount);
            if (hitCount > 0)
            {
                // Marshal.SizeOf gives the marshalled size of the struct. This must equal the
                // stride of the native records, or every record after the first is misread.
                int structSize = Marshal.SizeOf(typeof(pxCharacterControllerHit));
                for (int i = 0; i < hitCount; ++i)
                {
                    IntPtr currentPtr = new IntPtr(controllerHitsPtr.ToInt64() + (i * structSize));
                    controllerHits.Add((pxCharacterControllerHit)Marshal.PtrToStructure(currentPtr, typeof(pxCharacterControllerHit)));
                }
            }
            return controllerHits;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// The second value arrives through the import's halfHeight parameter and is passed to
        /// pxCapsule unchanged. The axis is always Y.
        /// </summary>
        private void CloneCapsuleGeometry()
        {
            var radius = 0.0f;
            var height = 0.0f;
            GetCapsuleGeometry(Ptr, ref radius, ref height);
            // Each call creates a new pxCapsule, replacing the reference held in m_pxCapsule.
            m_pxCapsule = new pxCapsule(radius, height, pxCapsule.Axis.Y);
        }
        #endregion
    }
}
