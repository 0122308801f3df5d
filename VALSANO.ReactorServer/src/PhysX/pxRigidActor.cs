using System;
using System.Runtime.InteropServices;

namespace VALSANO.Reactor.Server.PhysX
{
    /// <summary>
    /// An actor that holds shapes: the base of static and dynamic bodies.
    /// </summary>
    public class pxRigidActor : pxActor
    {
        #region DLL Import
        [DllImport("KSPhysX.dll", EntryPoint = "RigidActor_AttachShape", CallingConvention = CallingConvention.Cdecl)]
        static extern void AttachShape(IntPtr actor, IntPtr shape);

        [DllImport("KSPhysX.dll", EntryPoint = "RigidActor_DetachShape", CallingConvention = CallingConvention.Cdecl)]
        static extern void DetachShape(IntPtr actor, IntPtr shape);
        #endregion

        public void AttachShape(pxShape shape)
        {
            AttachShape(Ptr, shape.Ptr);
        }

        public void DetachShape(pxShape shape)
        {
            DetachShape(Ptr, shape.Ptr);
        }
    }
}
