/*
 * Describes one controller hit record, copied from native memory by Marshal.PtrToStructure in
 * pxCapsuleController.GetControllerHits. Sequential layout makes field order and field types
 * define the binary layout, so they must match the native record. The controller and shape
 * pointers are resolved to managed wrappers through Find on each access. The vectors and length
 * are returned exactly as stored.
 */
using System;
using System.Runtime.InteropServices;

using UnityEngine;

namespace VALSANO.Reactor.Server.PhysX
{
    [StructLayout(LayoutKind.Sequential)]
    public struct pxCharacterControllerHit
    {
        #region Fields
        private IntPtr m_otherController;
        private IntPtr m_shape;

        private ksVector3 m_point;
        private ksVector3 m_normal;
        private ksVector3 m_direction;
        private float m_length;
        #endregion

        #region Properties
        public pxCapsuleController OtherController
        {
            get { return UnmanagedPtr.Find<pxCapsuleController>(m_otherController); }
        }
        public pxShape Shape
        {
            get { return UnmanagedPtr.Find<pxShape>(m_shape); }
        }
        public ksVector3 Point
        {
            get { return m_point; }
        }
        public ksVector3 Normal
        {
            get { return m_normal; }
        }
        public ksVector3 Direction
        {
            get { return m_direction; }
        }
        public float Length
        {
            get { return m_length; }
        }
        #endregion
    }
}
