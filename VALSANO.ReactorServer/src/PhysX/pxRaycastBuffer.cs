using System;
using System.Runtime.InteropServices;

namespace VALSANO.Reactor.Server.PhysX
{
    /// <summary>
    /// Holds a pinned managed array that native raycasts write their touch hits into directly.
    /// </summary>
    public class pxRaycastBuffer : UnmanagedPtr
    {
        private pxRaycastHit[] m_hitBuffer;
        private GCHandle m_hitBufferHandle;

        [DllImport("KSPhysX.dll", EntryPoint = "Raycast_CreateBuffer", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint CreateRaycastBuffer(nint buffer, uint bufferSize);

        [DllImport("KSPhysX.dll", EntryPoint = "Raycast_ReleaseBuffer", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ReleaseRaycastBuffer(nint raycastBuffer);

        [DllImport("KSPhysX.dll", EntryPoint = "Raycast_GetHasBlock", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool GetHasBlock(nint raycastBuffer);

        [DllImport("KSPhysX.dll", EntryPoint = "Raycast_GetBlock", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetBlock(nint raycastBuffer, ref pxRaycastHit block);

        [DllImport("KSPhysX.dll", EntryPoint = "Raycast_GetHasAnyHits", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool GetHasAnyHits(nint raycastBuffer);

        [DllImport("KSPhysX.dll", EntryPoint = "Raycast_GetTouchCount", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint GetTouchCount(nint raycastBuffer);

        /// <param name="bufferSize">The number of PHYSX hits to buffer when performing a raycast.</param>
        public pxRaycastBuffer(uint bufferSize = 2048)
        {
            m_hitBuffer = new pxRaycastHit[bufferSize];
            // Explicit default init of every slot. The array length is what gets passed as
            // capacity.
            for (int i = 0; i < bufferSize; ++i) m_hitBuffer[i] = new pxRaycastHit();
            // Pinned, because native code keeps the address and the GC must not move the array.
            m_hitBufferHandle = GCHandle.Alloc(m_hitBuffer, GCHandleType.Pinned);
            SetUnmanagedPtr(CreateRaycastBuffer(m_hitBufferHandle.AddrOfPinnedObject(), (uint)m_hitBuffer.Length), Release);
        }

        /// <summary>
        /// The native buffer is released first, before it stops pointing at the array, then the pin
        /// is freed.
        /// </summary>
        private void Release(nint ptr)
        {
            ReleaseRaycastBuffer(ptr);

            // clean up hit buffer
            if (m_hitBufferHandle.IsAllocated)
            {
                m_hitBufferHandle.Free();
                // Hits would throw after release, because the array is now null.
                m_hitBuffer = null;
            }
        }

        /// <summary>
        /// True if the buffer contains a block.
        /// </summary>
        public bool HasBlock { get { return GetHasBlock(Ptr); } }

        /// <summary>
        /// True if the raycast found any hits.
        /// </summary>
        public bool HasAnyHits { get { return GetHasAnyHits(Ptr); } }

        /// <summary>
        /// The closest hit returned by the raycast if buffer contained a block.
        /// </summary>
        public pxRaycastHit Block { get { var block = new pxRaycastHit(); GetBlock(Ptr, ref block); return block; } }

        /// <summary>
        /// The number of hits returned by the raycast.
        /// </summary>
        public uint TouchCount { get { return GetTouchCount(Ptr); } }

        /// <summary>
        /// Return the hits found based on the filter and raycast.
        /// </summary>
        public ArraySegment<pxRaycastHit> Hits { get { return new ArraySegment<pxRaycastHit>(m_hitBuffer, 0, (int)TouchCount); } }
    }

    /// <summary>
    /// The layout must match the native hit struct byte for byte: 64 bytes, with 8-byte pointers at
    /// offsets 0 and 8, so this assumes a 64-bit process.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    public struct pxRaycastHit
    {
        [FieldOffset(0)]
        private nint          m_actor;

        [FieldOffset(8)]
        private nint          m_shape;

        [FieldOffset(16)]
        private uint         m_faceIndex;

        /// <summary>
        /// A 2-byte flag field followed by 2 bytes of padding, which puts the position at offset
        /// 28.
        /// </summary>
        [FieldOffset(24)]
        private ushort        m_flags;

        // 2 bytes are implicit padding here

        [FieldOffset(28)] private ksVector3 m_position;

        /// <summary>
        /// Each vector is 12 bytes (three floats): position 28 to 40, normal 40 to 52, then
        /// distance, u and v at 4 bytes each, ending at 64.
        /// </summary>
        [FieldOffset(40)] private ksVector3 m_normal;

        [FieldOffset(52)] private float m_distance;

        [FieldOffset(56)] private float m_u;

        [FieldOffset(60)] private float m_v;


        /// <summary>
        /// Actor hit.
        /// </summary>
        public pxActor Actor { get { return UnmanagedPtr.Find<pxRigidActor>(m_actor); } }

        /// <summary>
        /// Shape hit.
        /// </summary>
        public pxShape Shape { get { return UnmanagedPtr.Find<pxShape>(m_shape); } }

        /// <summary>
        /// Hit triangle index (0 for sweep hits).
        /// </summary>
        public uint FaceIndex { get { return m_faceIndex; } }

        /// <summary>
        /// Characterizes which fields are valid in the hit information.
        /// </summary>
        public pxHitFlags HitFlags { get { return (pxHitFlags)m_flags; } }

        /// <summary>
        /// World-space hit position (Valid if the eHIT is set in flags).
        /// </summary>
        public ksVector3 Position { get { return m_position; } }

        /// <summary>
        /// World-space hit normal (Valid if the eHIT is set in flags).
        /// </summary>
        public ksVector3 Normal { get { return m_normal; } }

        /// <summary>
        /// Raycast hits set this member to the length of the ray for all hits (Valid if the eHIT is set in flags).
        /// </summary>
        public float Distance { get { return m_distance; } }

        /// <summary>
        /// Value of Barycenter
        /// </summary>
        public ksVector2 Barycenter { get { return new ksVector2(m_u, m_v); } }

        public override string ToString()
        {
            return string.Format("pxRaycastHit( Actor={0} Shape={1} FaceIndex={2} HitFlags={3} P={4} N={5} D={6} B={7} )",
                m_actor, m_shape, FaceIndex, HitFlags, Position, Normal, Distance, Barycenter);
        }
    }
}
