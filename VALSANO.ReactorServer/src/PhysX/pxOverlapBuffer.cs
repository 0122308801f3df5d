/*
 * Provides a fixed-size store for overlap query results that is shared with native code: the
 * constructor pins a managed array of pxOverlapHit records and passes its address and length to
 * Overlap_CreateBuffer, so the native side writes hits straight into that array. HasBlock,
 * HasAnyHits, Block and TouchCount are read from the native buffer on each access, and Hits
 * exposes the first TouchCount entries of the managed array without copying them. Release tears
 * down the native buffer and then unpins the array.
 */
using System;
using System.Runtime.InteropServices;

namespace VALSANO.Reactor.Server.PhysX
{
    public class pxOverlapBuffer : UnmanagedPtr
    {
        #region Native Methods

        [DllImport("KSPhysX.dll", EntryPoint = "Overlap_CreateBuffer", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CreateOverlapBuffer(IntPtr buffer, uint bufferSize);

        [DllImport("KSPhysX.dll", EntryPoint = "Overlap_ReleaseBuffer", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ReleaseOverlapBuffer(IntPtr OverlapBuffer);

        [DllImport("KSPhysX.dll", EntryPoint = "Overlap_GetHasBlock", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool GetHasBlock(IntPtr OverlapBuffer);

        [DllImport("KSPhysX.dll", EntryPoint = "Overlap_GetBlock", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetBlock(IntPtr OverlapBuffer, ref pxOverlapHit block);


        [DllImport("KSPhysX.dll", EntryPoint = "Overlap_GetHasAnyHits", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool GetHasAnyHits(IntPtr OverlapBuffer);

        [DllImport("KSPhysX.dll", EntryPoint = "Overlap_GetTouchCount", CallingConvention = CallingConvention.Cdecl)]
        private static extern System.UInt32 GetTouchCount(IntPtr OverlapBuffer);


        #endregion

        public pxOverlapBuffer(uint bufferSize = 2048)
        {
            // Allocate the storage buffer.
            m_hitBuffer = new pxOverlapHit[bufferSize];
            for (int i = 0; i < bufferSize; i++)
            {
                m_hitBuffer[i] = new pxOverlapHit();
            }
            
            // Pinning stops the garbage collector from moving the array while native code holds
            // its address; the handle stays allocated until Release frees it.
            m_hitBufferHandle = GCHandle.Alloc(m_hitBuffer, GCHandleType.Pinned);

            // Allcoate the native buffer
            SetUnmanagedPtr(CreateOverlapBuffer(m_hitBufferHandle.AddrOfPinnedObject(), (uint)m_hitBuffer.Length), Release);
        }

        private void Release(IntPtr ptr)
        {
            // The native buffer is released before the array is unpinned, so native code is not
            // left holding an address into memory the collector may move.
            ReleaseOverlapBuffer(ptr);

            // Free up the hitbuffer
            if (m_hitBufferHandle.IsAllocated)
            {
                m_hitBufferHandle.Free();
                m_hitBuffer = null;
            }
        }

        public bool HasBlock
        {
            get { return GetHasBlock(Ptr); }
        }

        public bool HasAnyHits
        {
            get { return GetHasAnyHits(Ptr); }
        }

        public pxOverlapHit Block
        {
            get { pxOverlapHit temp = new pxOverlapHit();  GetBlock(Ptr, ref temp); return temp; }
        }

        public UInt32 TouchCount
        {
            get { return GetTouchCount(Ptr); }
        }

        public ArraySegment<pxOverlapHit> Hits
        {
            // Reflects the latest query: with TouchCount 5 the segment covers indices 0 to 4;
            // ArraySegment throws if the count exceeds the array length.
            get { return new ArraySegment<pxOverlapHit>(m_hitBuffer, 0, (int)TouchCount); }
        }

        private pxOverlapHit[] m_hitBuffer;
        private GCHandle m_hitBufferHandle;
    }

    /// <summary>
    /// Native code writes these 32-byte records into the pinned array at offsets 0, 8 and 16, so
    /// this layout must stay byte-identical to the native hit record.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    public struct pxOverlapHit
    {
        /// <summary>
        /// The colliding Actor.
        /// </summary>
        [FieldOffset(0)]
        private IntPtr m_actor;

        /// <summary>
        /// The colliding shape
        /// </summary>
        [FieldOffset(8)]
        private IntPtr m_shape;

        /// <summary>
        /// Face index (may be left uninitialized for some query types)
        /// </summary>
        [FieldOffset(16)]
        private System.UInt32 m_faceIndex;

        /// Gets the actor that owns the overlapping shape.
        public pxActor Actor { get { return UnmanagedPtr.Find<pxRigidActor>(m_actor); } }

        /// Gets the overlapping shape.
        public pxShape Shape { get { return UnmanagedPtr.Find<pxShape>(m_shape); } }

        /// Gets the face index that was hit.
        public System.UInt32 FaceIndex { get { return m_faceIndex; } }
    }
}
