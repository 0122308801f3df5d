/*
 * Wraps a native pointer with the callback that frees it, and keeps a process-wide map from native
 * address to a weak reference of its wrapper, so Find can turn a raw pointer back into the managed
 * object. Release frees at once. The finalizer does not call the callback; it queues the pointer
 * and callback, which run only when some thread later calls ReleaseUnmanagedPtrs. ReleaseAll
 * drains that queue, frees every wrapper still reachable through the map and then empties the map.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VALSANO.Reactor.Server.PhysX
{
    public class UnmanagedPtr
    {
        /// <summary>
        /// Weak references let a registered wrapper be garbage collected while its entry still
        /// exists; entries are removed by Release, the finalizer or ReleaseAll.
        /// </summary>
        private static ksAtomicDictionary<IntPtr, WeakReference> m_cache = new ksAtomicDictionary<IntPtr, WeakReference>();
        /// <summary>
        /// Finalizers add entries and ReleaseUnmanagedPtrs snapshots and clears them, both under
        /// m_releaseLock.
        /// </summary>
        private static ksAtomicList<KeyValuePair<IntPtr, ReleaseCallback>> m_releases = new ksAtomicList<KeyValuePair<IntPtr, ReleaseCallback>>();
        private static readonly object m_releaseLock = new object();

        internal static void ReleaseUnmanagedPtrs()
        {
            // A cheap check outside the lock; an entry queued just after it is handled on the next
            // call.
            if (m_releases.Count > 0)
            {
                KeyValuePair<IntPtr, ReleaseCallback>[] pending;
                lock (m_releaseLock)
                {
                    pending = m_releases.ToArray();
                    m_releases.Clear();
                }
                // Callbacks run after the lock is released, so a slow native release does not
                // block finalizers that are queuing more entries.
                foreach (var pair in pending)
                {
                    if (pair.Key != IntPtr.Zero && pair.Value != null)
                        pair.Value(pair.Key);
                }
            }
        }

        internal static void ReleaseAll()
        {
            ReleaseUnmanagedPtrs();
            var keys = m_cache.Keys;
            foreach (var key in keys)
            {
                if (m_cache.TryGetValue(key, out var wref))
                {
                    UnmanagedPtr unmanagedPtr = wref.Target as UnmanagedPtr;
                    if (unmanagedPtr != null)
                    {
                        if (unmanagedPtr.m_ptr != IntPtr.Zero)
                        {
                            if (unmanagedPtr.m_onRelease != null)
                                unmanagedPtr.m_onRelease(unmanagedPtr.m_ptr);
                            // Zeroing the pointer makes any later Release or finalizer on this
                            // wrapper a no-op, so the callback runs once.
                            unmanagedPtr.m_ptr = IntPtr.Zero;
                        }
                    }
                    else
                        ksLog.Warning("Dead weak reference detected. Ptr = " + key);
                }
            }
            m_cache.Clear();
        }

        public static T Find<T>(IntPtr ptr) where T: class
        {
            if (m_cache.TryGetValue(ptr, out var value) && value.IsAlive)
                return value.Target as T;
            return null;
        }

        public delegate void ReleaseCallback(IntPtr ptr);

        private ReleaseCallback m_onRelease;
        private IntPtr m_ptr = IntPtr.Zero;
        private object m_userData;

        public UnmanagedPtr() { }

        internal UnmanagedPtr(IntPtr ptr, ReleaseCallback callback)
        {
            SetUnmanagedPtr(ptr, callback);
        }

        protected void SetUnmanagedPtr(IntPtr ptr, ReleaseCallback callback)
        {
            // Releasing first means re-pointing a wrapper frees the pointer it held before. TryAdd
            // does not overwrite, so if a live wrapper is already registered for the same address,
            // Find keeps returning that earlier one.
            Release();
            m_ptr = ptr;
            m_onRelease = callback;
            m_cache.TryAdd(m_ptr, new WeakReference(this));
        }

        ~UnmanagedPtr()
        {
            if (m_ptr != IntPtr.Zero)
            {
                if (m_onRelease != null)
                {
                    lock (m_releaseLock)
                        m_releases.Add(new KeyValuePair<IntPtr, ReleaseCallback>(m_ptr, m_onRelease));
                }
                m_cache.Remove(m_ptr);
                m_ptr = IntPtr.Zero;
            }
        }

        public void Release()
        {
            if (m_ptr != IntPtr.Zero)
            {
                if (m_onRelease != null)
                    m_onRelease(m_ptr);
                m_cache.Remove(m_ptr);
                m_ptr = IntPtr.Zero;
            }
        }

        internal IntPtr Ptr { get => m_ptr; }
        internal bool IsReleased { get => m_ptr == IntPtr.Zero; }

        public object UserData
        {
            get => m_userData;
            set => m_userData = value;
        }
    }
}
