/*
 * Wraps a native static rigid actor: the constructor creates it through pxPhysics and hands its
 * pointer, with the RigidStatic_Release import, to SetUnmanagedPtr.
 */
using System.Runtime.InteropServices;

namespace VALSANO.Reactor.Server.PhysX
{
    public class pxRigidStatic : pxRigidActor
    {
        #region DLL Import
        [DllImport("KSPhysX.dll", EntryPoint = "RigidStatic_Release", CallingConvention = CallingConvention.Cdecl)]
        static extern void Release(System.IntPtr rigidStatic);
        #endregion

        public pxRigidStatic()
        {
            SetUnmanagedPtr(pxPhysics.CreateRigidStatic(System.IntPtr.Zero), Release);
        }
    }
}
