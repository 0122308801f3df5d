using System;
using System.Runtime.InteropServices;

using UnityEngine;

namespace VALSANO.Reactor.Server.PhysX
{
    /// <summary>
    /// Describes one contact between two actors as a sequential-layout struct read from native
    /// memory. Field order and types fix the binary layout, so reordering or retyping a field
    /// changes what every later field reads. Actor and shape pointers are resolved through Find on
    /// every property access rather than being stored as wrappers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct pxContact
    {
        #region Fields
        private IntPtr m_actor0;
        private IntPtr m_shape0;
        /// <summary>
        /// This single byte is exposed as Notify0, and m_notify1 is treated the same way.
        /// </summary>
        private byte m_notify0;

        private IntPtr m_actor1;
        private IntPtr m_shape1;
        private byte m_notify1;

        private ksVector3 m_point;
        private ksVector3 m_impulse;
        private ksVector3 m_normal;

        private byte m_type;
        #endregion

        #region Properties
        public pxRigidActor Actor0
        {
            get { return UnmanagedPtr.Find<pxRigidActor>(m_actor0); }
        }
        public pxShape Shape0
        {
            get { return UnmanagedPtr.Find<pxShape>(m_shape0); }
        }
        public bool Notify0
        {
            // Any nonzero byte counts as true. For example, both 1 and 255 give true, and only 0
            // gives false.
            get { return (m_notify0 > 0) ? true : false; }
        }
        public pxRigidActor Actor1
        {
            get { return UnmanagedPtr.Find<pxRigidActor>(m_actor1); }
        }
        public pxShape Shape1
        {
            get { return UnmanagedPtr.Find<pxShape>(m_shape1); }
        }
        public bool Notify1
        {
            get { return (m_notify1 > 0) ? true : false; }
        }
        public ksVector3 Point
        {
            get { return m_point; }
        }
        public ksVector3 Impulse
        {
            get { return m_impulse; }
        }
        public ksVector3 Normal
        {
            get { return m_normal; }
        }
        public pxContactTypes ContactType
        {
            // The raw byte is cast without checking, so a code with no matching pxContactTypes
            // member still comes through as its numeric value.
            get { return (pxContactTypes)m_type; }
        }
        #endregion
    }
}
