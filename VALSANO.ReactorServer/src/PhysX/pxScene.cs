/*
 * Wraps a native physics scene and owns the controller manager created from it. The constructor
 * creates the scene through pxPhysics, registers Release with SetUnmanagedPtr and immediately
 * builds the controller manager from the scene pointer. Release tears the manager down before the
 * scene itself. Actors and controllers join or leave the scene by their native pointers, and
 * Simulate and FetchResults drive each step. The event getters read native arrays and map pointers
 * back to managed wrappers through Find. Raycast, Sweep and Overlap fill caller-supplied hit
 * buffers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace VALSANO.Reactor.Server.PhysX
{
    public class pxScene : UnmanagedPtr
    {
        #region DLL Import

        [DllImport("KSPhysX.dll", EntryPoint = "Scene_Release", CallingConvention = CallingConvention.Cdecl)]
        static extern void ReleaseScene(IntPtr scene);

        [DllImport("KSPhysX.dll", EntryPoint = "Scene_CreateControllerManager", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr CreateControllerManager(IntPtr scene);
        
        [DllImport("KSPhysX.dll", EntryPoint = "Scene_AddActor", CallingConvention = CallingConvention.Cdecl)]
        static extern void AddActor(IntPtr scene, IntPtr actor);

        [DllImport("KSPhysX.dll", EntryPoint = "Scene_RemoveActor", CallingConvention = CallingConvention.Cdecl)]
        static extern void RemoveActor(IntPtr scene, IntPtr actor);

        [DllImport("KSPhysX.dll", EntryPoint = "Scene_AddController", CallingConvention = CallingConvention.Cdecl)]
        static extern void AddController(IntPtr scene, IntPtr controller);

        [DllImport("KSPhysX.dll", EntryPoint = "Scene_RemoveController", CallingConvention = CallingConvention.Cdecl)]
        static extern void RemoveController(IntPtr scene, IntPtr controller);

        [DllImport("KSPhysX.dll", EntryPoint = "Scene_Simulate", CallingConvention = CallingConvention.Cdecl)]
        static extern void Simulate(IntPtr scene, float time);

        [DllImport("KSPhysX.dll", EntryPoint = "Scene_FetchResults", CallingConvention = CallingConvention.Cdecl)]
        static extern void FetchResults(IntPtr scene);

        [DllImport("KSPhysX.dll", EntryPoint = "Scene_SetGravity", CallingConvention = CallingConvention.Cdecl)]   //Setter
        static extern void SetGravity(IntPtr scene, ref ksVector3 gravity);

        [DllImport("KSPhysX.dll", EntryPoint = "Scene_GetGravity", CallingConvention = CallingConvention.Cdecl)]   //Getter
        static extern void GetGravity(IntPtr scene, ref ksVector3 gravity);

        [DllImport("KSPhysX.dll", EntryPoint = "Scene_GetBounceThreshold", CallingConvention = CallingConvention.Cdecl)]   //Getter
        static extern float GetBounceThreshold(IntPtr scene);

        [DllImport("KSPhysX.dll", EntryPoint = "Scene_SetBounceThreshold", CallingConvention = CallingConvention.Cdecl)]   //Setter
        static extern void SetBounceThreshold(IntPtr scene, float bounceThreshold);

        [DllImport("KSPhysX.dll", EntryPoint = "Scene_GetQueriesHitBackFaces", CallingConvention = CallingConvention.Cdecl)]   //Getter
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool GetQueriesHitBackFaces(IntPtr scene);

        [DllImport("KSPhysX.dll", EntryPoint = "Scene_SetQueriesHitBackFaces", CallingConvention = CallingConvention.Cdecl)]   //Setter
        static extern void SetQueriesHitBackFaces(IntPtr scene, bool queriesHitBackFaces);

        [DllImport("KSPhysX.dll", EntryPoint = "Scene_GetWokeActors", CallingConvention = CallingConvention.Cdecl)]   
        static extern IntPtr GetWokeActors(IntPtr scene, ref uint wokeActorCount);

        [DllImport("KSPhysX.dll", EntryPoint = "Scene_GetSleptActors", CallingConvention = CallingConvention.Cdecl)]   
        static extern IntPtr GetSleptActors(IntPtr scene, ref uint sleptActorCount);

        [DllImport("KSPhysX.dll", EntryPoint = "Scene_GetContacts", CallingConvention = CallingConvention.Cdecl)]   
        static extern IntPtr GetContacts(IntPtr scene, ref uint contactCount);

        [DllImport("KSPhysX.dll", EntryPoint = "Scene_GetBrokenJoints", CallingConvention = CallingConvention.Cdecl)]   
        static extern IntPtr GetBrokenJoints(IntPtr scene, ref uint jointCount);

        /// <summary>
        /// This import is declared to return IntPtr, but the wrapper ignores the value.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "Scene_ForceDynamicTreeRebuild", CallingConvention = CallingConvention.Cdecl)]   
        static extern IntPtr Scene_ForceDynamicTreeRebuild(IntPtr scene, bool rebuildStaticStructure, bool rebuildDynamicStructure);

        /// <summary>
        /// The hit buffer and the optional query filter go in as raw pointers, while the filter
        /// struct is passed by ref. Both flag sets are sent as 16-bit values.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "Scene_Raycast", CallingConvention = CallingConvention.Cdecl)]   
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool Raycast(IntPtr scene, ref ksVector3 origin, ref ksVector3 dir, float distance, IntPtr buffer, 
            UInt16 hitFlags, ref pxFilter filter, UInt16 queryFlags, IntPtr queryFilter);

        [DllImport("KSPhysX.dll", EntryPoint = "Scene_Sweep", CallingConvention = CallingConvention.Cdecl)]   
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool Sweep(IntPtr scene, IntPtr geometry, 
            ref ksVector3 position, ref ksQuaternion rotation, 
            ref ksVector3 dir, float distance, IntPtr buffer, 
            UInt16 hitFlags, ref pxFilter filter, 
            UInt16 queryFlags, IntPtr queryFilter, 
            float inflate);

        [DllImport("KSPhysX.dll", EntryPoint = "Scene_Overlap", CallingConvention = CallingConvention.Cdecl)]   
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool Overlap(IntPtr scene, IntPtr geometry, 
            ref ksVector3 position, ref ksQuaternion rotation, IntPtr buffer, 
            ref pxFilter filter, UInt16 queryFlags, IntPtr queryFilter);


        #endregion

        /// <summary>
        /// Created together with the scene and set to null once Release has run, so
        /// ControllerManager returns null after release.
        /// </summary>
        pxControllerManager m_controllerManager;

        /// <summary>
        /// With no arguments, the scene uses the projected Gauss-Seidel solver and flags 0.
        /// </summary>
        public pxScene(eSolverTypes solverType = eSolverTypes.PROJECTED_GAUSS_SEIDEL, pxSceneFlags flags = 0)
        {
            SetUnmanagedPtr(pxPhysics.CreateScene(solverType, flags), Release);
            // This needs Ptr, so it can only run after SetUnmanagedPtr.
            m_controllerManager = new pxControllerManager(CreateControllerManager(Ptr));
        }

        /// <summary>
        /// Passed to SetUnmanagedPtr as the release routine. The manager was made from this scene,
        /// so it is released while the scene still exists. The null check lets a repeated call skip
        /// the manager.
        /// </summary>
        public void Release(IntPtr scenePtr)
        {
            if (m_controllerManager != null)
            {
                m_controllerManager.Release();
                m_controllerManager = null;
            }
            ReleaseScene(scenePtr);
        }

        /// <summary>
        /// CreateScene receives these numeric values, so renumbering the members changes which
        /// solver the native side is asked for.
        /// </summary>
        public enum eSolverTypes
        {
            PROJECTED_GAUSS_SEIDEL = 0,
            TEMPORAL_GUASS_SEIDEL = 1
        }

        public pxControllerManager ControllerManager
        {
            get { return m_controllerManager; }
        }

        /// <summary>
        /// Only the actor's native pointer is passed; the scene keeps no managed list of its
        /// actors.
        /// </summary>
        public void AddActor(pxActor actor)
        {
            AddActor(Ptr, actor.Ptr);
        }

        public void RemoveActor(pxActor actor)
        {
            RemoveActor(Ptr, actor.Ptr);
        }

        /// <summary>
        /// Only pxCapsuleController is accepted, and only its native pointer reaches the scene.
        /// </summary>
        public void AddController(pxCapsuleController controller)
        {
            AddController(Ptr, controller.Ptr);
        }

        public void RemoveController(pxCapsuleController controller)
        {
            RemoveController(Ptr, controller.Ptr);
        }

        /// <summary>
        /// The step length goes straight to native code unchanged. FetchResults is the separate
        /// call that collects the step's results.
        /// </summary>
        public void Simulate(float time)
        {
            Simulate(Ptr, time);
        }

        public void FetchResults()
        {
            FetchResults(Ptr);
        }

        /// <summary>
        /// Native code returns the start of an array of actor pointers and writes its length into
        /// wokeActorSize. The result is null rather than an empty list when the count is 0, so
        /// callers must check for null.
        /// </summary>
        public List<pxActor> GetWokeActors()
        {
            List<pxActor> wokeActors = null;

            uint wokeActorSize = 0;

            IntPtr wokeActorPtrs = GetWokeActors(Ptr, ref wokeActorSize);

            if(wokeActorSize > 0)
            {
                wokeActors = new List<pxActor>();

                // Entry i sits at base + i * pointer size. In a 64-bit process, entry 3 is read 24
                // bytes past the base.
                int ptrSize = Marshal.SizeOf(typeof(System.IntPtr));
                for (int i = 0; i < wokeActorSize; i++)
                {
                    System.IntPtr ptr = (System.IntPtr)Marshal.PtrToStructure(new System.IntPtr(wokeActorPtrs.ToInt64() + i * ptrSize), typeof(System.IntPtr));
                    pxActor actor = Find<pxActor>(ptr);
                    // Pointers that Find does not resolve to a pxActor are dropped, so the list
                    // can be shorter than the native count.
                    if (actor != null) wokeActors.Add(actor);
                }
            }

            return wokeActors;
        }

        /// <summary>
        /// Follows the same layout and rules as GetWokeActors: it returns null when the native
        /// count is 0 and skips unresolved pointers.
        /// </summary>
        public List<pxActor> GetSleptActors()
        {
            List<pxActor> sleptActors = null;

            uint sleptActorSize = 0;

            IntPtr sleptActorPtrs = GetSleptActors(Ptr, ref sleptActorSize);

            if (sleptActorSize > 0)
            {
                sleptActors = new List<pxActor>();

                int ptrSize = Marshal.SizeOf(typeof(System.IntPtr));
                for (int i = 0; i < sleptActorSize; i++)
                {
                    System.IntPtr ptr = (System.IntPtr)Marshal.PtrToStructure(new System.IntPtr(sleptActorPtrs.ToInt64() + i * ptrSize), typeof(System.IntPtr));
                    pxActor actor = Find<pxActor>(ptr);
                    if (actor != null) sleptActors.Add(actor);
                }
            }

            return sleptActors;
        }

        /// <summary>
        /// Unlike the actor and joint getters, this always returns a list, which is empty when
        /// there are no contacts.
        /// </summary>
        public List<pxContact> GetContacts()
        {
            List<pxContact> contacts = new List<pxContact>();
            
            uint contactSize = 0;
            IntPtr contactPtrs = GetContacts(Ptr, ref contactSize);

            if (contactSize > 0)
            {
                // Here the array holds whole structs, so the stride is the marshalled size of
                // pxContact. If that size were 48 bytes, contact 2 would start 96 bytes past the
                // base. The managed layout must therefore match the native one.
                int ptrSize = Marshal.SizeOf(typeof(pxContact));
                for (int i = 0; i < contactSize; i++)
                {
                    System.IntPtr structPtr = new System.IntPtr(contactPtrs.ToInt64() + i * ptrSize);
                    // PtrToStructure copies each contact into managed memory, so the list keeps no
                    // references into the native array.
                    pxContact contact = (pxContact)Marshal.PtrToStructure(structPtr, typeof(pxContact));

                    contacts.Add(contact);
                }
            }

            return contacts;
        }

        /// <summary>
        /// Returns null when no joints broke. Each native pointer is mapped through
        /// Find&lt;pxJoint&gt;, and pointers with no managed joint are left out.
        /// </summary>
        public List<pxJoint> GetBrokenJoints()
        {
            List<pxJoint> joints = null;

            uint jointSize = 0;
            IntPtr jointPtrs = GetBrokenJoints(Ptr, ref jointSize);

            if (jointSize > 0)
            {
                joints = new List<pxJoint>();

                int ptrSize = Marshal.SizeOf(typeof(System.IntPtr));
                for (int i = 0; i < jointSize; i++)
                {
                   System.IntPtr ptr = (System.IntPtr)Marshal.PtrToStructure(new System.IntPtr(jointPtrs.ToInt64() + i * ptrSize), typeof(System.IntPtr));
                   pxJoint joint = Find<pxJoint>(ptr);
                   if(joint != null) joints.Add(joint);
                }
            }

            return joints;
        }

        public ksVector3 Gravity
        {
            get
            {
                // The native call fills this local through the ref; Zero is only its starting
                // value.
                ksVector3 vGravity = ksVector3.Zero;
                GetGravity(Ptr, ref vGravity);
                return vGravity;
            }
            // value is the setter's own copy, so passing it by ref leaves the caller's vector
            // untouched.
            set { SetGravity(Ptr, ref value); }
        }

        public float BounceThreshold
        {
            get { return GetBounceThreshold(Ptr); }
            set { SetBounceThreshold(Ptr, value); }
        }

        public bool QueriesHitBackFaces
        {
            get { return GetQueriesHitBackFaces(Ptr); }
            set { SetQueriesHitBackFaces(Ptr, value); }
        }

        /// <summary>
        /// Both structures are rebuilt unless the caller turns one off, and the native return value
        /// is not used.
        /// </summary>
        public void ForceDynamicTreeRebuild(bool rebuildStaticStructure = true, bool rebuildDynamicStructure = true)
        {
            Scene_ForceDynamicTreeRebuild(Ptr, rebuildStaticStructure, rebuildDynamicStructure);
        }

        /// <summary>
        /// origin and dir are local copies passed by ref, so native code cannot alter the caller's
        /// vectors.
        /// </summary>
        public bool Raycast(ksVector3 origin, ksVector3 dir, float distance, pxRaycastBuffer buffer, 
            pxHitFlags hitFlags = pxHitFlags.DEFAULT,
            pxQueryFlags queryFlags = pxQueryFlags.DEFAULT,
            pxFilter filter = new pxFilter(), pxQueryFilterCallback queryFilter = null)
        {
            // A null buffer returns false without any native call, so false can mean either no hit
            // or no buffer.
            if (buffer == null) return false;

            // Omitting filter yields a default-constructed struct. When it reports IsNull,
            // pxFilter.Default is sent instead.
            filter = filter.IsNull ? pxFilter.Default : filter;

            // A null queryFilter is sent as IntPtr.Zero, and both flag sets are narrowed to 16
            // bits to match the import.
            return Raycast(Ptr, ref origin, ref dir, distance, buffer.Ptr, (UInt16)hitFlags, ref filter,
                (UInt16)queryFlags, (queryFilter == null ? System.IntPtr.Zero : queryFilter.Ptr));
        }

        /// <summary>
        /// inflate defaults to 0. As in Raycast, position, rotation and dir are copies passed by
        /// ref.
        /// </summary>
        public bool Sweep(pxGeometry geometry, 
            ksVector3 position, ksQuaternion rotation, 
            ksVector3 dir, float distance, 
            pxSweepBuffer buffer,
            pxHitFlags hitFlags = pxHitFlags.DEFAULT, 
            pxQueryFlags queryFlags = pxQueryFlags.DEFAULT,
            pxFilter filter = new pxFilter(), 
            pxQueryFilterCallback queryFilter = null,
            float inflate = 0.0f)
        {
            // Both geometry and buffer are required; if either is null, the result is false and
            // native code is never called.
            if (geometry == null || buffer == null) return false;

            filter = filter.IsNull ? pxFilter.Default : filter;

            return Sweep(Ptr, geometry.Ptr, ref position, ref rotation, 
                ref dir, distance, buffer.Ptr, (UInt16)hitFlags, ref filter, 
                (UInt16)queryFlags, 
                (queryFilter == null ? System.IntPtr.Zero : queryFilter.Ptr),
                inflate);
        }

        /// <summary>
        /// Overlap takes no direction, distance or hit flags: the geometry is tested in place at
        /// position and rotation.
        /// </summary>
        public bool Overlap(pxGeometry geometry, 
            ksVector3 position, ksQuaternion rotation,
            pxOverlapBuffer buffer,
            pxQueryFlags queryFlags = pxQueryFlags.DEFAULT,
            pxFilter filter = new pxFilter(), 
            pxQueryFilterCallback queryFilter = null)
        {
            // Uses the same null rule as Sweep, so false can also mean a missing geometry or
            // buffer.
            if (geometry == null || buffer == null) return false;

            filter = filter.IsNull ? pxFilter.Default : filter;

            // queryFilter becomes IntPtr.Zero when absent, as in Raycast and Sweep.
            return Overlap(Ptr, geometry.Ptr, ref position, ref rotation, 
                buffer.Ptr, ref filter, (UInt16)queryFlags, 
                (queryFilter == null ? System.IntPtr.Zero : queryFilter.Ptr));
        }
    }
}
