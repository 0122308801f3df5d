/*
 * Capsule shape with a radius, a height and an alignment axis. Every setter clears the cached
 * Geometry, and the length setters store absolute values.
 */
using System;

namespace VALSANO.Reactor
{
	/// <summary>
	/// A capsule is made up by a cylinderand two hemispheres at each end.
	/// </summary>
	public class ksCapsule : ksShape
	{
		private float m_radius;
		private float m_height; // Cylinder height
		private ksShape.Axis m_axis;

		public ksCapsule(float radius, float height, ksShape.Axis alignment)
		{
			m_shapeType = ShapeTypes.CAPSULE;
			m_radius = Math.Abs(radius);
			m_height = Math.Abs(height); // Cylinder height
			m_axis = alignment;
		}

		public float Radius
		{
			get { return m_radius; }
			set
			{
				m_radius = Math.Abs(value);
				Geometry = null;
			}
		}

		/// <summary>
		/// Set cylinder height, or height of the cylinder excluding the spheres at each end.
		/// </summary>
		public float Height
		{
			get { return m_height; }
			set
			{
				m_height = Math.Abs(value);
				Geometry = null;
			}
		}

		/// <summary>
		/// Get half height of cylinder part, excluding spheres at each end.
		/// </summary>
		public float CylinderHalfHeight
		{
			// With height 6 this gives 3.
			get { return m_height * 0.5f; }
			set
			{
				// This inverts the getter, so 3 becomes 3 * 2 = 6. The radius is not read, so
				// changing Radius leaves the stored height and CylinderHalfHeight alone.
				m_height = (Math.Abs(value) * 2.0f);
				Geometry = null;
			}
		}

		/// <summary>
		/// The axis about which the capsule aligns.
		/// </summary>
		public Axis Alignment
		{
			get { return m_axis; }
			set
			{
				m_axis = value;
				Geometry = null;
			}
		}
	}
}
