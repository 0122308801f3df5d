/*
 * Managed handle for a native physics shape: every property and method forwards to a KSPhysX.dll
 * export using the pointer held by the UnmanagedPtr base, and only the geometry and material
 * objects are kept on the managed side. The public constructor creates the native shape, registers
 * the static Shape_Release import as its release callback, and then writes default filters, flags
 * and contact offset. The internal constructor only wraps an existing native shape with no
 * callback, so releasing that wrapper never frees the native object, and its Geometry and Material
 * stay null.
 */
using System.Runtime.InteropServices;

namespace VALSANO.Reactor.Server.PhysX
{
    public class pxShape: UnmanagedPtr
    {
        /// <summary>
        /// Kept so the getters can return the objects that were passed in, because these two values
        /// are never read back from the native shape.
        /// </summary>
        private pxGeometry m_geometry;
        private pxMaterial m_material;

        #region DLL

        /// <summary>
        /// Its signature matches ReleaseCallback; the constructor passes this overload as the
        /// callback, not the inherited instance Release().
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "Shape_Release", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Release(System.IntPtr shape);

        /// <summary>
        /// Marshalled as a one-byte bool; IsShared returns its negation.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "Shape_IsExclusive", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool IsExclusive(System.IntPtr shape);

        [DllImport("KSPhysX.dll", EntryPoint = "Shape_SetGeometry", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetGeometry(System.IntPtr shape, System.IntPtr geometry);

        /// <summary>
        /// Takes an array of material pointers plus a count; the Material setter always passes a
        /// one-element array.
        /// </summary>
        [DllImport("KSPhysX.dll", EntryPoint = "Shape_SetMaterials", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetMaterials(System.IntPtr shape, System.IntPtr[] materials, ushort materialCount);

        [DllImport("KSPhysX.dll", EntryPoint = "Shape_GetFlags", CallingConvention = CallingConvention.Cdecl)]
        private static extern byte GetFlags(System.IntPtr shape);
        [DllImport("KSPhysX.dll", EntryPoint = "Shape_SetFlags", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetFlags(System.IntPtr shape, byte flags);
        [DllImport("KSPhysX.dll", EntryPoint = "Shape_SetFlag", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetFlag(System.IntPtr shape, byte flag, bool value);

        [DllImport("KSPhysX.dll", EntryPoint = "Shape_GetQueryFilterData", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetQueryFilterData(System.IntPtr shape, ref pxFilter filter);

        [DllImport("KSPhysX.dll", EntryPoint = "Shape_SetQueryFilterData", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetQueryFilterData(System.IntPtr shape, ref pxFilter filter);

        [DllImport("KSPhysX.dll", EntryPoint = "Shape_GetSimulationFilterData", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetSimulationFilterData(System.IntPtr shape, ref pxFilter filter);

        [DllImport("KSPhysX.dll", EntryPoint = "Shape_SetSimulationFilterData", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetSimulationFilterData(System.IntPtr shape, ref pxFilter filter);

        [DllImport("KSPhysX.dll", EntryPoint = "Shape_GetPosition", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetPosition(System.IntPtr shape, ref ksVector3 position);
        [DllImport("KSPhysX.dll", EntryPoint = "Shape_SetPosition", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetPosition(System.IntPtr shape, ref ksVector3 position);

        [DllImport("KSPhysX.dll", EntryPoint = "Shape_GetRotation", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetRotation(System.IntPtr shape, ref ksQuaternion rotation);
        [DllImport("KSPhysX.dll", EntryPoint = "Shape_SetRotation", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetRotation(System.IntPtr shape, ref ksQuaternion rotation);

        [DllImport("KSPhysX.dll", EntryPoint = "Shape_SetPose", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetPose(System.IntPtr shape, ref ksVector3 position, ref ksQuaternion rotation);

        [DllImport("KSPhysX.dll", EntryPoint = "Shape_GetPose", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetPose(System.IntPtr shape, ref ksVector3 position, ref ksQuaternion rotation);

        [DllImport("KSPhysX.dll", EntryPoint = "Shape_GetContactOffset", CallingConvention = CallingConvention.Cdecl)]
        private static extern float GetContactOffset(System.IntPtr shape);
        [DllImport("KSPhysX.dll", EntryPoint = "Shape_SetContactOffset", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetContactOffset(System.IntPtr shape, float contactOffset);

        [DllImport("KSPhysX.dll", EntryPoint = "Shape_GetRestOffset", CallingConvention = CallingConvention.Cdecl)]
        private static extern float GetRestOffset(System.IntPtr shape);
        [DllImport("KSPhysX.dll", EntryPoint = "Shape_SetRestOffset", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetRestOffset(System.IntPtr shape, float restOffset);

        [DllImport("KSPhysX.dll", EntryPoint = "Shape_GetMinTorsionalPatchRadius", CallingConvention = CallingConvention.Cdecl)]
        private static extern float GetMinTorsionalPatchRadius(System.IntPtr shape);
        [DllImport("KSPhysX.dll", EntryPoint = "Shape_SetMinTorsionalPatchRadius", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetMinTorsionalPatchRadius(System.IntPtr shape, float radius);

        [DllImport("KSPhysX.dll", EntryPoint = "Shape_GetTorsionalPatchRadius", CallingConvention = CallingConvention.Cdecl)]
        private static extern float GetTorsionalPatchRadius(System.IntPtr shape);
        [DllImport("KSPhysX.dll", EntryPoint = "Shape_SetTorsionalPatchRadius", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetTorsionalPatchRadius(System.IntPtr shape, float radius);


        #endregion

        /// <summary>
        /// Read at construction time, so changing it affects only shapes created afterwards; it is
        /// 0.01 until something assigns it.
        /// </summary>
        public static float DefaultContactOffset = 0.01f;
        
        public pxShape(pxGeometry geometry, ksVector3 position, ksQuaternion rotation, 
            pxMaterial material = null, bool isShared = false)
        {
            m_geometry = geometry;
            // A null material falls back to pxPhysics.DefaultMaterial, whose pointer is the one
            // the native shape is created with.
            m_material = material != null ? material : pxPhysics.DefaultMaterial;
            // The inverse of isShared is passed as the last argument, and IsShared later reads
            // that value back through Shape_IsExclusive and inverts it again.
            SetUnmanagedPtr(
                pxPhysics.CreateShape(geometry.Ptr, m_material.Ptr, ref position, ref rotation, !isShared), Release);
            // The defaults are applied after the pointer is set because each setter needs Ptr; the
            // shape starts as both a simulation and a scene-query shape, with
            // DefaultContactOffset.
            QueryFilter = pxFilter.Default;
            SimulationFilter = pxFilter.Default;
            Flags = pxShapeFlags.SIMULATION_SHAPE | pxShapeFlags.SCENE_QUERY_SHAPE;
            ContactOffset = DefaultContactOffset;
        }

        internal pxShape(System.IntPtr unmanagedPtr)
        {
            // With a null callback, Release only drops this wrapper from the address map and
            // leaves the native shape alive.
            SetUnmanagedPtr(unmanagedPtr, null);
        }

        public bool IsShared
        {
            get => !IsExclusive(Ptr);
        }

        public pxGeometry Geometry
        {
            get => m_geometry;
            set
            {
                // Assignment takes effect only when both the new value and the current geometry
                // are non-null; otherwise it is ignored without error. When it does apply, the
                // native shape is given the new geometry's pointer.
                if (value != null && m_geometry != null)
                {
                    m_geometry = value;
                    SetGeometry(Ptr, m_geometry.Ptr);
                }
            }
        }

        public pxMaterial Material
        {
            get => m_material;
            set
            {
                // Null is ignored; otherwise the native call receives a one-element array with
                // count 1.
                if (value != null)
                {
                    m_material = value;
                    SetMaterials(Ptr, new System.IntPtr[] { m_material.Ptr }, 1);
                }
            }
        }

        public pxShapeFlags Flags
        {
            // Flags cross the native boundary as a byte, so only the low eight bits of a
            // pxShapeFlags value are kept.
            get => (pxShapeFlags)GetFlags(Ptr);
            set => SetFlags(Ptr, (byte)value);
        }

        /// <summary>
        /// Sends a single flag and its new value to the native side, instead of a whole set as the
        /// Flags setter does.
        /// </summary>
        public void SetFlag(pxShapeFlags flag, bool value)
        {
            SetFlag(Ptr, (byte)flag, value);
        }

        public pxFilter QueryFilter
        {
            get
            {
                // The native call fills a fresh struct through the ref parameter. The setter
                // passes its own copy of the value by ref, so the caller's variable is never
                // changed.
                pxFilter result = new pxFilter();
                GetQueryFilterData(Ptr, ref result);
                return result;
            }
            set => SetQueryFilterData(Ptr, ref value);
        }

        public pxFilter SimulationFilter
        {
            get
            {
                pxFilter result = new pxFilter();
                GetSimulationFilterData(Ptr, ref result);
                return result;
            }
            set => SetSimulationFilterData(Ptr, ref value);
        }
        
        public ksVector3 Position
        {
            get
            {
                // Read into a new struct each time, so changing the returned value does not move
                // the shape until it is assigned back.
                ksVector3 result = new ksVector3();
                GetPosition(Ptr, ref result);
                return result;
            }
            set => SetPosition(Ptr, ref value);
        }

        public ksQuaternion Rotation
        {
            get
            {
                ksQuaternion result = new ksQuaternion();
                GetRotation(Ptr, ref result);
                return result;
            }
            set => SetRotation(Ptr, ref value);
        }

        /// <summary>
        /// Sets position and rotation in one native call instead of two separate property writes.
        /// </summary>
        public void SetPose(ksVector3 position, ksQuaternion rotation)
        {
            SetPose(Ptr, ref position, ref rotation);
        }

        public void GetPose(out ksVector3 position, out ksQuaternion rotation)
        {
            // Out parameters must be assigned before they can be passed by ref, hence the fresh
            // values that the native call then fills in.
            position = new ksVector3();
            rotation = new ksQuaternion();
            GetPose(Ptr, ref position, ref rotation);
        }

        /// <summary>
        /// This property and the offset and patch-radius properties below pass floats straight
        /// through, with no range check on the managed side.
        /// </summary>
        public float ContactOffset
        {
            get => GetContactOffset(Ptr);
            set => SetContactOffset(Ptr, value);
        }

        public float RestOffset
        {
            get => GetRestOffset(Ptr);
            set => SetRestOffset(Ptr, value);
        }

        public float MinTorsionalPatchRadius
        {
            get => GetMinTorsionalPatchRadius(Ptr);
            set => SetMinTorsionalPatchRadius(Ptr, value);
        }

        public float TorsionalPatchRadius
        {
            get => GetTorsionalPatchRadius(Ptr);
            set => SetTorsionalPatchRadius(Ptr, value);
        }
    }
}
