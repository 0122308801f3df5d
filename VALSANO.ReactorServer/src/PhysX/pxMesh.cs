using System;

namespace VALSANO.Reactor.Server.PhysX
{
    /// <summary>
    /// Keeps a managed copy of the hull points next to the native convex mesh so they can be read
    /// back.
    /// </summary>
    public class pxConvexMeshData : UnmanagedPtr
    {
        private ksVector3[] m_points;

        public pxConvexMeshData(ksVector3[] points)
        {
            // Fewer than four points cannot enclose a volume, so such input is rejected along with
            // null.
            if (points == null || points.Length < 4)
            {
                throw new ArgumentNullException("Points array must include at least 4 points.");
            }

            // Copy the array into a new one
            m_points = new ksVector3[points.Length];
            // The copy stops later changes to the caller's array from making Points disagree with
            // the native mesh.
            Array.Copy(points, m_points, points.Length);

            // Allocate the convex mesh
            SetUnmanagedPtr(pxPhysics.CreateConvexMesh(m_points), pxPhysics.ReleaseConvexMesh);
        }

        public ksConstList<ksVector3> Points
        {
            // Each access wraps the stored array in a new read-only list view.
            get { return new ksConstList<ksVector3>(m_points); }
        }
    }

    public class pxTriangleMeshData : UnmanagedPtr
    {
        private ksVector3[] m_points;
        private uint[] m_triangles;
        
        public pxTriangleMeshData(ksVector3[] points, uint[] triangles)
        {
            // Null, or fewer than three points, which cannot form a triangle, is rejected.
            if (points == null || points.Length < 3)
            {
                throw new ArgumentNullException("Points array must include at least 3 points.");
            }

            // Indices come in threes per triangle, so at least three are required. A length that
            // is not a multiple of three is not checked here.
            if (triangles == null || triangles.Length < 3)
            {
                throw new ArgumentNullException("Triangle array must include at least 3 points indices.");
            }

            // Copy the array into a new one
            m_points = new ksVector3[points.Length];
            Array.Copy(points, m_points, points.Length);

            // Copy the array into a new one
            m_triangles = new uint[triangles.Length];
            // Private copy, so Triangles always reports what was sent to native code.
            Array.Copy(triangles, m_triangles, m_triangles.Length);

            // Allocate the triangle mesh
            SetUnmanagedPtr(pxPhysics.CreateTriangleMesh(m_points, m_triangles), pxPhysics.ReleaseTriangleMesh);
        }

        public ksConstList<ksVector3> Points
        {
            get { return new ksConstList<ksVector3>(m_points); }
        }

        public ksConstList<uint> Triangles
        {
            get { return new ksConstList<uint>(m_triangles); }
        }
    }

    /// <summary>
    /// Layout is a 16-bit height followed by two material bytes, the per-sample form passed to the
    /// native height field.
    /// </summary>
    public struct pxHeightFieldSample
    {
        /// <summary>
        /// Real type is I16. Highest bit is unused in this release, (conceptual) Z vertex coordinate value represented as signed two's-complement value. Z value may be positive or negative.
        /// </summary>
        public short Height;

        /// <summary>
        /// Binary 0 (all bits cleared) generally indicates a hole. 0xFF generally indicates an undefined material. (An undefined material is different from a hole because PhysX will generate collision geometry for undefined materials, and under PhysX pseudo-manifold rules will calculate normal vectors for such geometry.)
        /// </summary>
        public byte Mat1Index;

        /// <summary>
        /// Highest (8th) bit indicates that the shared edge between this triangle and the next is not a boundary edge. Rest of bits unused.
        /// </summary>
        public byte Mat2Index;

        public pxHeightFieldSample(short height, byte mat1Index = 0, byte mat2Index = 0)
        {
            Height = height;
            Mat1Index = mat1Index;
            Mat2Index = mat2Index;
        }

        #region Conversions

        /// <summary>
        /// Lets a bare short height stand for a sample with both material bytes set to 0.
        /// </summary>
        public static implicit operator pxHeightFieldSample(Int16 height)
        {
            return new pxHeightFieldSample(height);
        }

        #endregion
    }

    public class pxHeightFieldData : UnmanagedPtr
    {
        public pxHeightFieldData(pxHeightFieldSample[] samples, uint columns, uint rows)
        {
            // Row-major size check: 4 columns by 3 rows needs exactly 12 samples. columns * rows
            // is a uint product, so a large product wraps around.
            if(samples == null || samples.Length != columns * rows)
            {
                throw new ArgumentException("The number of samples must equal (cols * rows)");
            }

            // Copy the array
            m_samples = new pxHeightFieldSample[samples.Length];
            // Copied so later edits to the caller's array do not change Samples.
            Array.Copy(samples, m_samples, samples.Length);
            m_columns = columns;
            m_rows = rows;
            
            // Allocate the heightfield
            SetUnmanagedPtr(pxPhysics.CreateHeightField(m_samples, m_columns, m_rows), pxPhysics.ReleaseHeightField);
        }

        public ksConstList<pxHeightFieldSample> Samples
        {
            get { return new ksConstList<pxHeightFieldSample>(m_samples); }
        }

        public uint Columms
        {
            get { return m_columns; }
        }

        public uint Rows
        {
            get { return m_rows; }
        }
        

        private pxHeightFieldSample[] m_samples;
        private uint m_columns;
        private uint m_rows;
    }
}
