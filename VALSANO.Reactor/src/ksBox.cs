/*
 * Box shape that stores its full size. HalfExtents reads and writes that same value, so setting
 * half extents (1, 2, 3) stores a size of (2, 4, 6). Both setters take absolute values and clear
 * Geometry.
 */
namespace VALSANO.Reactor
{
	public class ksBox : ksShape
	{
		private ksVector3 m_size;

		public ksBox(float x, float y, float z)
		{
			m_shapeType = ShapeTypes.BOX;
			m_size = new ksVector3(x, y, z);
		}

		public ksBox(ksVector3 size)
		{
			m_shapeType = ShapeTypes.BOX;
			m_size = size;
		}

		public ksVector3 Size
		{
			get { return m_size; }
			set
			{
				m_size = value.Abs();
				Geometry = null;
			}
		}

		public ksVector3 HalfExtents
		{
			get { return m_size * 0.5f; }
			set
			{
				m_size = value.Abs() * 2.0f;
				Geometry = null;
			}
		}
	}
}
