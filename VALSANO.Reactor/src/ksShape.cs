/*
 * Abstract base for collision shapes. Each subclass sets m_shapeType in its constructor and clears
 * the cached Geometry whenever one of its dimensions changes. Until a subclass sets the type, Type
 * reports NO_COLLIDER.
 */
namespace VALSANO.Reactor
{
	/// <summary>
	/// Abstract base class.
	/// </summary>
	public abstract class ksShape
	{
		public enum ShapeTypes
		{
			NO_COLLIDER = int.MaxValue,
			SPHERE = 0,
			BOX = 1,
			CAPSULE = 2,
			PLANE = 3,
			CYLINDER = 4,
			CONE = 5,
			CONVEX_MESH = 6,
			TRIANGLE_MESH = 7,
			HEIGHT_FIELD = 8,
			CAPSULE_CONTROLLER = 9 // Capsule controller
		}

		public enum Axis
		{
			X = 0,
			Y = 1,
			Z = 2
		}

		private object m_geometry		= null;

		/// <summary>
		/// Derived classes must set the shape type in their constructor.
		/// </summary>
		protected ShapeTypes m_shapeType	= ShapeTypes.NO_COLLIDER;
		public ShapeTypes Type
		{
			get { return m_shapeType; }
		}

		public bool IsQueryShape
		{
			// All of these do not support convex geometry
			get
			{
				// True only for sphere, box and capsule. Every other type, including NO_COLLIDER,
				// gives false.
				return (m_shapeType == ShapeTypes.SPHERE)
				|| (m_shapeType == ShapeTypes.BOX)
				|| (m_shapeType == ShapeTypes.CAPSULE);
			}
		}

		// Reserved for this framework's internal use
		internal object Geometry
		{
			get { return m_geometry; }
			set { m_geometry = value; }
		}
	}
}
