/*
 * Sphere shape whose Radius setter stores the absolute value and clears the cached Geometry.
 */
using System;

namespace VALSANO.Reactor
{
	public class ksSphere : ksShape
	{
		private float m_radius;

		public ksSphere(float radius)
		{
			m_shapeType = ShapeTypes.SPHERE;
			m_radius = radius;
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
	}
}
