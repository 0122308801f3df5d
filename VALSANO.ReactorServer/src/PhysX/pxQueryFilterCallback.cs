/*
 * Lets managed code act as a native scene-query filter. Native code calls the pre-filter and
 * post-filter delegates, which forward to the overridable PreFilter and PostFilter methods.
 * Construction builds both delegates, keeps them alive with GCHandles, creates the native filter
 * and registers Release, which frees the handles and then the native filter. If an override
 * throws, the exception is reported and 0 goes back to native code. The base overrides return
 * TOUCH.
 */
using System;
using System.Runtime.InteropServices;

namespace VALSANO.Reactor.Server.PhysX
{
    public class pxQueryFilterCallback : UnmanagedPtr
    {
        /// <summary>
        /// Native code passes queryFlags by ref, so PreFilter can change them in place.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate ushort PreFilterCallback(pxFilter filter, nint shapePtr, nint actorPtr, ref pxHitFlags queryFlags);
        
        private PreFilterCallback m_preFilterCallback;
        private GCHandle          m_preFilterHandle;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate ushort PostFilterCallback(pxFilter filter, nint queryHitPtr);
        
        private PostFilterCallback m_postFilterCallback;
        private GCHandle           m_postFilterHandle;

        /// <summary>
        /// Each getter copies a struct out of native memory at the time of the call; the caller
        /// must pick the getter that matches the query type.
        /// </summary>
        public struct QueryHitPtr
        {
            private nint m_ptr;

            public QueryHitPtr(nint ptr) { m_ptr = ptr; }

            public pxOverlapHit GetOverlapHit() { return To<pxOverlapHit>(); }
            public pxSweepHit GetSweepHit() { return To<pxSweepHit>(); }
            public pxRaycastHit GetRaycastHit() { return To<pxRaycastHit>(); }

            private T To<T>() where T : struct
            { return (T)Marshal.PtrToStructure(m_ptr, typeof(T)); }
        }
        

        [DllImport("KSPhysX.dll", EntryPoint = "QueryFilter_Create", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint CreateQueryFilter(PreFilterCallback preFilter, PostFilterCallback postFilter);

        [DllImport("KSPhysX.dll", EntryPoint = "QueryFilter_Release", CallingConvention = CallingConvention.Cdecl)]
        protected internal static extern void ReleaseQueryFilter(nint ptr);

        public pxQueryFilterCallback()
        {
            CreateQueryFilter();
        }

        private void Release(nint ptr)
        {
            // free callback handles
            m_preFilterHandle.Free();
            m_postFilterHandle.Free();

            ReleaseQueryFilter(Ptr);
        }

        /// <summary>
        /// Must call SetUnmanagedPtr()
        /// </summary>
        protected internal virtual void CreateQueryFilter()
        {
            m_preFilterCallback = HandlePreFilter;
            // The handle keeps the delegate reachable while native code holds its pointer; Release
            // frees it.
            m_preFilterHandle = GCHandle.Alloc(m_preFilterCallback);

            m_postFilterCallback = HandlePostFilter;
            m_postFilterHandle = GCHandle.Alloc(m_postFilterCallback);

            SetUnmanagedPtr(CreateQueryFilter(m_preFilterCallback, m_postFilterCallback), Release);
        }

        private ushort HandlePreFilter(pxFilter filter, nint shapePtr, nint actorPtr, ref pxHitFlags queryFlags)
        {
            try
            {
                // Before the override runs, the shape and actor pointers are mapped back to their
                // managed wrappers through Find.
                return (ushort)PreFilter(filter, Find<pxShape>(shapePtr), Find<pxRigidActor>(actorPtr), ref queryFlags);
            }
            catch(Exception e)
            {
                ksExceptionHandler.Handle("Exception caught while calling query filter PreFilter callback.", e);
            }

            // This is reached only when the override has thrown.
            return 0;
        }

        private ushort HandlePostFilter(pxFilter filter, nint queryHitPtr)
        {
            try
            {
                return (ushort)PostFilter(filter, new QueryHitPtr(queryHitPtr));
            }
            catch (Exception e)
            {
                ksExceptionHandler.Handle("Exception caught while calling query filter PostFilter callback.", e);
            }

            // As in the pre-filter, 0 is returned only after an exception.
            return 0;
        }

        public virtual pxQueryHitType PreFilter(pxFilter filter, pxShape shape, pxRigidActor actor, ref pxHitFlags queryFlags)
        {
            return pxQueryHitType.TOUCH;
        }

        public virtual pxQueryHitType PostFilter(pxFilter filter, QueryHitPtr queryHitPtr)
        {
            return pxQueryHitType.TOUCH;
        }
    }
}
