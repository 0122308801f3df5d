/*
 * Wraps a native physics library, loaded from KSPhysX.dll, behind one static class that owns a
 * single native physics handle. Initialize creates that handle, routes native log output into
 * ksLog on non-Unix platforms and builds a default material after the handle exists. Release
 * undoes these steps in the opposite order: it first frees every unmanaged object still tracked
 * through UnmanagedPtr.ReleaseAll, then the handle, then the log registration. Each creation
 * helper forwards to a private extern of the same name and puts the stored handle in front of the
 * arguments, so callers never pass it themselves. CheckEnabled is the guard other types call
 * before constructing.
 */
using System;
using System.Runtime.InteropServices;
using AOT;

namespace VALSANO.Reactor.Server.PhysX
{
	public static class pxPhysics
	{
		/* [[ DLL Imports ]] */

		/* 
		 *   Logging
		 */
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate void LogCallback(ksLog.Level level, string channel, string message);
		/// <summary>
		/// Kept in a static field so the delegate handed to native code stays reachable while it is
		/// registered. It is null until Initialize registers it on a non-Unix platform, and Release
		/// sets it back to null.
		/// </summary>
		private static LogCallback m_logCallback = null;
        /// <summary>
        /// A normal GCHandle on the log delegate, allocated with it and freed in Release, so the
        /// delegate is not collected while native code holds its function pointer.
        /// </summary>
        private static GCHandle m_logHandle;
        /// <summary>
        /// The level and bubble arguments travel as raw bytes; Initialize passes 255 and 1 for the
        /// Root channel.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "RegisterLogCallback", CallingConvention = CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
        public static extern void RegisterLogCallback(string channel, LogCallback handler, byte level, byte bubble);
        [DllImport("KSPhysX.dll", EntryPoint = "UnregisterLogCallback", CallingConvention = CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
        public static extern void UnregisterLogCallback(string channel, LogCallback handler);
        /// <summary>
        /// The native physics handle shared by every helper below. IntPtr.Zero means Initialize has
        /// not run or Release has already run, and Initialize, Release and CheckEnabled all test
        /// for that value.
        /// </summary>
        private static nint m_physicsPtr = IntPtr.Zero;

        /// <summary>
        /// pvdHost, pvdPort and threads arrive unchanged from Initialize.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "Physics_Create", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint CreatePhysics(string pvdHost, int pvdPort, uint threads);

        [DllImport("KSPhysX.dll", EntryPoint = "Physics_Release", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ReleasePhysics(nint physics);

        /// <summary>
        /// The private externs take the physics handle as their first argument; the same-named
        /// helpers further down supply it from m_physicsPtr.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "Physics_CreateScene", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint CreateScene(nint physics, byte solverType, uint flags);

        [DllImport("KSPhysX.dll", EntryPoint = "Physics_CreateMaterial", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint CreateMaterial(nint physics, float staticFriction, float dynamicFriction, float restitution,
            byte frictionCombine, byte restitutionCombine);

        [DllImport("KSPhysX.dll", EntryPoint = "Physics_CreateShape", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint CreateShape(nint physics, nint geometry, nint material, 
            ref ksVector3 position, ref ksQuaternion rotation, bool isExlusive);

        [DllImport("KSPhysX.dll", EntryPoint = "Physics_CreateRigidStatic", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint CreateRigidStatic(nint physics, nint transformData);

        [DllImport("KSPhysX.dll", EntryPoint = "Physics_CreateRigidDynamic", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint CreateRigidDynamic(nint physics, nint transformData);

        /// <summary>
        /// numPoints is a vertex count; the helper passes vertices.Length.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "Physics_CreateConvexMesh", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint CreateConvexMesh(nint physics, ksVector3[] points, uint numPoints);

        /// <summary>
        /// numTriangles counts triangles, not indices; the helper divides the index array length by
        /// three.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "Physics_CreateTriangleMesh", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint CreateTriangleMesh(nint physics, ksVector3[] vertices, uint numVertices, uint[] triangles, uint numTriangles);

        [DllImport("KSPhysX.dll", EntryPoint = "Physics_CreateHeightField", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint CreateHeightField(nint physics, pxHeightFieldSample[] heightData, uint numCols, uint numRows);

        /* 
         *   Physics functions
         */
        [DllImport("KSPhysX.dll", EntryPoint = "Physics_ReleaseConvexMesh", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void ReleaseConvexMesh(nint convexMesh);

        /// <summary>
        /// Unlike the creators, the release externs take only the object handle and not the physics
        /// handle.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "Physics_ReleaseTriangleMesh", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void ReleaseTriangleMesh(nint triangleMesh);

        [DllImport("KSPhysX.dll", EntryPoint = "Physics_ReleaseHeightField", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void ReleaseHeightField(nint heightField);

        /* 
         *   joints
         */
        [DllImport("KSPhysX.dll", EntryPoint = "Physics_CreateFixedJoint", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint CreateFixedJoint(nint physics, nint actor0, ref ksVector3 position0, ref ksQuaternion rotation0,
            nint actor1, ref ksVector3 position1, ref ksQuaternion rotation1);
        /// <summary>
        /// Every joint extern has the same shape: the physics handle, then an actor handle with a
        /// local position and rotation for each side. pxPrismaticJoint passes IntPtr.Zero for a
        /// null actor.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "Physics_CreateDistanceJoint", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint CreateDistanceJoint(nint physics, nint actor0, ref ksVector3 position0, ref ksQuaternion rotation0,
            nint actor1, ref ksVector3 position1, ref ksQuaternion rotation1);
        [DllImport("KSPhysX.dll", EntryPoint = "Physics_CreateSphericalJoint", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint CreateSphericalJoint(nint physics, nint actor0, ref ksVector3 position0, ref ksQuaternion rotation0,
            nint actor1, ref ksVector3 position1, ref ksQuaternion rotation1);
        [DllImport("KSPhysX.dll", EntryPoint = "Physics_CreateRevoluteJoint", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint CreateRevoluteJoint(nint physics, nint actor0, ref ksVector3 position0, ref ksQuaternion rotation0,
            nint actor1, ref ksVector3 position1, ref ksQuaternion rotation1);
        [DllImport("KSPhysX.dll", EntryPoint = "Physics_CreatePrismaticJoint", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint CreatePrismaticJoint(nint physics, nint actor0, ref ksVector3 position0, ref ksQuaternion rotation0,
            nint actor1, ref ksVector3 position1, ref ksQuaternion rotation1);
        [DllImport("KSPhysX.dll", EntryPoint = "Physics_CreateD6Joint", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint CreateD6Joint(nint physics, nint actor0, ref ksVector3 position0, ref ksQuaternion rotation0,
            nint actor1, ref ksVector3 position1, ref ksQuaternion rotation1);


		/// <summary>
		/// A second call only logs a warning and returns, so the handle, the log registration and
		/// the default material from the first call stay in place. On Unix no log callback is
		/// registered, so native log output does not reach ksLog there.
		/// </summary>
		public static void Initialize(string pvdHost, int pvdPort, uint threads)
        {
            if (m_physicsPtr != IntPtr.Zero) {
                ksLog.Warning(typeof(pxPhysics), "PhysX already initialized");
                return;
            }

            // register callbacks
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                // The delegate is stored in the field before it is registered, so the handle, the
                // registration and the later unregistration all use the same delegate instance.
                m_logCallback = LogWrite;
                m_logHandle = GCHandle.Alloc(m_logCallback);
                RegisterLogCallback("Root", m_logCallback, 255, 1);
            }

            // initialize
            m_physicsPtr = CreatePhysics(pvdHost, pvdPort, threads);

            // create default physics material
            m_defaultMaterial = new pxMaterial(0.6f, 0.6f, 0, pxMaterialCombineMode.AVERAGE, pxMaterialCombineMode.AVERAGE);
        }

        /// <summary>
        /// Tracked unmanaged objects are released while the physics handle is still valid, and the
        /// log callback is removed last, so native messages emitted during teardown still reach
        /// ksLog. A second call finds the handle zero and the callback null, so only ReleaseAll and
        /// the material reset run again.
        /// </summary>
        public static void Release()
        {
            // clean up unmanaged pointers that are still alive, they may have leaked
            UnmanagedPtr.ReleaseAll();

            // clear resources
            m_defaultMaterial = null;

            // physics no longer needed
            if (m_physicsPtr != IntPtr.Zero) {
                // This frees the native handle that the objects cleared by ReleaseAll above were
                // created from.
                ReleasePhysics(m_physicsPtr);
                // Zeroing the handle makes CheckEnabled throw again and lets a later Initialize
                // create a fresh handle.
                m_physicsPtr = IntPtr.Zero;
            }

            // unregister callbacks
            if (m_logCallback != null && Environment.OSVersion.Platform != PlatformID.Unix)
            {
                // Unregisters the same delegate instance that Initialize registered on the Root
                // channel.
                UnregisterLogCallback("Root", m_logCallback);
                // IsAllocated prevents freeing a handle that was never allocated or has already
                // been freed.
                if (m_logHandle.IsAllocated)
					m_logHandle.Free();
                m_logCallback = null;
            }
        }

        /// <summary>
        /// Throws an exception if physics is not yet initialized.
        /// </summary>
        static internal void CheckEnabled(Type type = null)
        {
            // Only the handle is tested. Example: CheckEnabled(typeof(pxScene)) before Initialize
            // throws "Cannot construct pxScene: Physics is not configured for this room."; with no
            // type, the message is just the second sentence.
            if (m_physicsPtr == IntPtr.Zero)
            {
                var s = "Physics is not configured for this room.";
                if (type != null)
                    s = string.Format("Cannot construct {0}: {1}", type.Name, s);
                throw new Exception(s);
            }
        }

		#region Handle DLL logs

		/// <summary>
		/// Marks LogWrite as a target native code may call for ahead-of-time compiled runtimes,
		/// which is why the log sink is a static method.
		/// </summary>
		[MonoPInvokeCallback(typeof(LogCallback))]
		private static void LogWrite(ksLog.Level level, string channel, string message)
		{
			// Passes the channel, message and level unchanged to ksLog.Log, with null for its two
			// remaining arguments.
			ksLog.Log(channel, message, null, level, null);
		}

		#endregion

		#region Internal helpers

		/// <summary>
		/// The solver type is cast to byte and the flags to uint to match the native parameter
		/// widths.
		/// </summary>
		public static nint CreateScene(pxScene.eSolverTypes solverType, pxSceneFlags flags)
        {
            return CreateScene(m_physicsPtr, (byte)solverType, (uint)flags);
        }

        public static nint CreateMaterial(float staticFriction, float dynamicFriction, float restitution,
            pxMaterialCombineMode frictionCombine, pxMaterialCombineMode restitutionCombine)
        {
            // The combine modes are cast to bytes for the native call. Initialize builds its
            // default material with friction 0.6 and 0.6, restitution 0, and AVERAGE for both
            // combine modes.
            return CreateMaterial(m_physicsPtr, staticFriction, dynamicFriction, restitution, (byte)frictionCombine, (byte)restitutionCombine);
        }

        public static nint CreateShape(nint geometry, nint material, ref ksVector3 position, ref ksQuaternion rotation,
            bool isExlusive)
        {
            return CreateShape(m_physicsPtr, geometry, material, ref position, ref rotation, isExlusive);
        }

        public static nint CreateRigidDynamic(nint transformData)
        {
            return CreateRigidDynamic(m_physicsPtr, transformData);
        }

        public static nint CreateRigidStatic(nint transformData)
        {
            return CreateRigidStatic(m_physicsPtr, transformData);
        }

        /// <summary>
        /// A null vertices array throws at .Length before the native call is made.
        /// </summary>
        public static nint CreateConvexMesh(ksVector3[] vertices)
        {
            return CreateConvexMesh(m_physicsPtr, vertices, (uint)vertices.Length);
        }

        public static nint CreateTriangleMesh(ksVector3[] vertices, uint[] triangles)
        {
            // Example: 12 indices give 4 triangles. With 13 indices the integer division still
            // gives 4, so the trailing index is left out of the count.
            return CreateTriangleMesh(m_physicsPtr, vertices, (uint)vertices.Length, triangles, (uint)triangles.Length / 3);
        }

        /// <summary>
        /// The column and row counts are passed as given rather than taken from heightData.Length,
        /// so they must match the array's layout.
        /// </summary>
        public static nint CreateHeightField(pxHeightFieldSample[] heightData, uint numCols, uint numRows)
        {
            return CreateHeightField(m_physicsPtr, heightData, numCols, numRows);
        }


        /// <summary>
        /// These helpers are internal, so joints are created through them only from inside this
        /// assembly, for example by pxPrismaticJoint. Each passes its arguments through with the
        /// stored handle.
        /// </summary>
        static internal nint CreateFixedJoint(nint actor0, ref ksVector3 position0, ref ksQuaternion rotation0,
            nint actor1, ref ksVector3 position1, ref ksQuaternion rotation1)
        {
            return CreateFixedJoint(m_physicsPtr, actor0, ref position0, ref rotation0, actor1, ref position1, ref rotation1);
        }
        static internal nint CreateDistanceJoint(nint actor0, ref ksVector3 position0, ref ksQuaternion rotation0,
            nint actor1, ref ksVector3 position1, ref ksQuaternion rotation1)
        {
            return CreateDistanceJoint(m_physicsPtr, actor0, ref position0, ref rotation0, actor1, ref position1, ref rotation1);
        }
        static internal nint CreateSphericalJoint(nint actor0, ref ksVector3 position0, ref ksQuaternion rotation0,
            nint actor1, ref ksVector3 position1, ref ksQuaternion rotation1)
        {
            return CreateSphericalJoint(m_physicsPtr, actor0, ref position0, ref rotation0, actor1, ref position1, ref rotation1);
        }
        static internal nint CreateRevoluteJoint(nint actor0, ref ksVector3 position0, ref ksQuaternion rotation0,
            nint actor1, ref ksVector3 position1, ref ksQuaternion rotation1)
        {
            return CreateRevoluteJoint(m_physicsPtr, actor0, ref position0, ref rotation0, actor1, ref position1, ref rotation1);
        }
        static internal nint CreatePrismaticJoint(nint actor0, ref ksVector3 position0, ref ksQuaternion rotation0,
            nint actor1, ref ksVector3 position1, ref ksQuaternion rotation1)
        {
            return CreatePrismaticJoint(m_physicsPtr, actor0, ref position0, ref rotation0, actor1, ref position1, ref rotation1);
        }
        static internal nint CreateD6Joint(nint actor0, ref ksVector3 position0, ref ksQuaternion rotation0,
            nint actor1, ref ksVector3 position1, ref ksQuaternion rotation1)
        {
            return CreateD6Joint(m_physicsPtr, actor0, ref position0, ref rotation0, actor1, ref position1, ref rotation1);
        }
        #endregion

        #region Public static API

        /* * Fields * */

        private static pxMaterial m_defaultMaterial = null;

        /// <summary>
        /// Default physics material used when material field is not specified for physics objects.
        /// </summary>
        public static pxMaterial DefaultMaterial
        {
            // Returns null before Initialize and after Release.
            get { return m_defaultMaterial; }
            // The setter ignores null, so callers can replace the default material but cannot
            // clear it. Only Release sets it back to null.
            set { if (value != null) m_defaultMaterial = value; }
        }

        #endregion
    }
}
