/*
 * Holds the results of a native sweep query. A managed array of pxSweepHit is pinned and its
 * address handed to Sweep_CreateBuffer, so the native side writes hits directly into that array,
 * and Hits exposes its first TouchCount entries. The blocking hit is read separately through
 * Block.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace VALSANO.Reactor.Server.PhysX
{
    public class pxSweepBuffer : UnmanagedPtr
    {
        /// <summary>
        /// Must stay pinned for the native buffer's whole life, since the native side holds its
        /// address.
        /// </summary>
        pxSweepHit[] m_hitBuffer;
        GCHandle     m_hitBufferHandle;

        #region DLL

        [DllImport("KSPhysX.dll", EntryPoint = "Sweep_CreateBuffer", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr CreateSweepBuffer(IntPtr buffer, uint bufferSize);
        [DllImport("KSPhysX.dll", EntryPoint = "Sweep_ReleaseBuffer", CallingConvention = CallingConvention.Cdecl)]
        static extern void ReleaseSweepBuffer(IntPtr SweepBuffer);
        [DllImport("KSPhysX.dll", EntryPoint = "Sweep_GetHasBlock", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool GetHasBlock(IntPtr SweepBuffer);
        [DllImport("KSPhysX.dll", EntryPoint = "Sweep_GetBlock", CallingConvention = CallingConvention.Cdecl)]
        static extern void GetBlock(IntPtr SweepBuffer, ref pxSweepHit block);
        [DllImport("KSPhysX.dll", EntryPoint = "Sweep_GetHasAnyHits", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool GetHasAnyHits(IntPtr SweepBuffer);
        [DllImport("KSPhysX.dll", EntryPoint = "Sweep_GetTouchCount", CallingConvention = CallingConvention.Cdecl)]
        static extern uint GetTouchCount(IntPtr SweepBuffer);
        
        #endregion


        public pxSweepBuffer(uint bufferSize = 2048)
        {
            m_hitBuffer = new pxSweepHit[bufferSize];
            for (int i = 0; i < bufferSize; ++i)
                m_hitBuffer[i] = new pxSweepHit();
                            
            // Pinning keeps the garbage collector from moving the array while native code holds
            // its address; the array's length, 2048 by default, is the capacity passed to the
            // native side.
            m_hitBufferHandle = GCHandle.Alloc(m_hitBuffer, GCHandleType.Pinned);
            SetUnmanagedPtr(CreateSweepBuffer(m_hitBufferHandle.AddrOfPinnedObject(), (uint)m_hitBuffer.Length), Release);
        }

        /// <summary>
        /// Used as the release callback. It frees the native buffer first and then unpins the
        /// array, in that order, so the native side never holds the address of an unpinned array.
        /// </summary>
        void Release(IntPtr ptr)
        {
            ReleaseSweepBuffer(ptr);
            if (m_hitBufferHandle.IsAllocated)
            {
                m_hitBufferHandle.Free();
                m_hitBuffer = null;
            }
        }

        public bool HasBlock
        {
            get => GetHasBlock(Ptr);
        }

        public bool HasAnyHits
        {
            get => GetHasAnyHits(Ptr);
        }

        public pxSweepHit Block
        {
            get
            {
                pxSweepHit result = new pxSweepHit();
                GetBlock(Ptr, ref result);
                return result;
            }
        }

        public uint TouchCount
        {
            get => GetTouchCount(Ptr);
        }

        /// <summary>
        /// The segment views the pinned array directly, so it shows whatever the native side wrote
        /// last rather than a copy.
        /// </summary>
        public ArraySegment<pxSweepHit> Hits => new ArraySegment<pxSweepHit>(m_hitBuffer, 0, (int)TouchCount);

    }
}
