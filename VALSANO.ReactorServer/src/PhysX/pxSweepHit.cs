/*
 * Blittable mirror of one native sweep hit, laid out at fixed byte offsets in 64 bytes so native
 * code can write it straight into a pinned array.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace VALSANO.Reactor.Server.PhysX
{
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    public struct pxSweepHit
    {
        [FieldOffset(0)]  private IntPtr m_actor;
        [FieldOffset(8)]  private IntPtr m_shape;
        [FieldOffset(16)] private uint m_faceIndex;
        [FieldOffset(24)] private ushort m_flags;
        [FieldOffset(28)] private ksVector3 m_position;
        [FieldOffset(40)] private ksVector3 m_normal;
        [FieldOffset(52)] private float m_distance;

        /// <summary>
        /// Looks up the registered managed wrapper for the native pointer; returns null if none is
        /// alive or if it is not a pxRigidActor.
        /// </summary>
        public pxActor Actor => UnmanagedPtr.Find<pxRigidActor>(m_actor);
        public pxShape Shape => UnmanagedPtr.Find<pxShape>(m_shape);

        public uint FaceIndex => m_faceIndex;
        public pxHitFlags HitFlags => (pxHitFlags)m_flags;
        public ksVector3 Position => m_position;
        public ksVector3 Normal => m_normal;
        public float Distance => m_distance;
    }

}
