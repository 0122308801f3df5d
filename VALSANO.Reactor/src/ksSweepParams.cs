/*
 * Describes a sweep query: a shape, entity or collider moved from Origin along a unit Direction
 * for Distance. Each kind of query object has two constructor forms. One takes a direction and
 * distance; the other takes an end point, which the End setter turns into both. The entity and
 * collider forms can pass the swept object's own entity to the base as the entity to exclude, and
 * forms without an origin use the zero vector and identity rotation. CopyTo adds the sweep fields
 * to the base copy.
 */
using System;

namespace VALSANO.Reactor
{
	/// <summary>
	/// There are two ways that a sweep can be performed:
	/// 1. Specified direction, in which to sweep until max distance has been reached.
	/// 2. Specified direction and distance, limited by max distance. The result
	/// is dependent upon the type of query result type provided (BASIC, EXTENDED). A Basic
	/// result will contain the distance at which the first collision was encountered, and
	/// extended results will include the end position of the sweep query entity.
	/// 
	/// Distance query (i.e. sweep) results may contiain valid data (including normals) along with a distance
	/// of 0, which indicates an initial overlap. (e.g. starting position partially contained within an object)
	/// </summary>
	public class ksSweepParams : ksOverlapParams
	{
		private ksVector3 m_direction;
		/// <summary>
		/// Nothing checks or clamps this value. Callers set it directly or through End.
		/// </summary>
		public float Distance;

		public ksSweepParams()
		{
		}
		public override ksQueryTypes QueryType	{ get { return ksQueryTypes.SWEEP; } }

		public ksVector3 Direction
		{
			get { return m_direction; }
			// The setter normalizes the value, so only the orientation of the given vector
			// matters.
			set { m_direction = value.Normalized(); }
		}

		/// <summary>
		/// Returns Origin + Direction * Distance. This method's setter adjusts the Direction and Distance of
		/// the instance accordingly.
		/// </summary>
		public ksVector3 End
		{
			get { return Origin + Direction * Distance; }
			set
			{
				// Writes the field directly, bypassing the normalizing setter, then divides by the
				// length. For example, origin (0, 0, 0) and end (3, 4, 0) give Distance 5 and
				// Direction (0.6, 0.8, 0).
				m_direction = value - Origin;
				Distance = m_direction.Magnitude();
				// When the end equals Origin, Distance is 0 and Direction stays the zero vector.
				if (Distance != 0)
				{
					m_direction /= Distance;
				}
			}
		}

		#region Constructors: Shape

		public ksSweepParams(ksShape shape, ksVector3 origin, ksQuaternion rotation,
			ksVector3 direction, float distance,
			ksIQueryFilter filter = null, ksIEntity excludeEntity = null, ksQueryFlags flags = ksQueryFlags.DEFAULT)
			: base(origin, rotation, filter, excludeEntity, flags)
		{
			m_queryObject = shape;
			// Each constructor sets the query object and its matching type tag together: SHAPE,
			// ENTITY or COLLIDER.
			m_queryObjectType = ksQueryObjectTypes.SHAPE;
			Direction = direction;
			Distance = distance;
		}

		/// <summary>
		/// Will calculate Direction and Distance.
		/// </summary>
		public ksSweepParams(ksShape shape, ksVector3 origin, ksVector3 end, ksQuaternion rotation,
			ksIQueryFilter filter = null, ksIEntity excludeEntity = null, ksQueryFlags flags = ksQueryFlags.DEFAULT)
			: base(origin, rotation, filter, excludeEntity, flags)
		{
			m_queryObject = shape;
			m_queryObjectType = ksQueryObjectTypes.SHAPE;
			// End is set only after the base constructor has stored the origin, because the End
			// setter measures from Origin.
			End = end;
		}
		#endregion
		#region Constructors: Entity

		/// <summary>
		/// When excludeSelf is true, the entity itself is passed to the base as the entity to
		/// exclude.
		/// </summary>
		public ksSweepParams(ksIEntity entity, ksVector3 direction, float distance,
			ksIQueryFilter filter = null, ksIEntityQueryColliderFilter colliderFilter = null,
			bool excludeSelf = true, ksQueryFlags flags = ksQueryFlags.DEFAULT)
			: base(ksVector3.Zero, ksQuaternion.Identity, filter,
			excludeSelf ? entity : null, flags, true, true)
		{
			m_queryObject = entity;
			m_queryObjectType = ksQueryObjectTypes.ENTITY;
			EntityColliderFilter = colliderFilter;
			Direction = direction;
			Distance = distance;
		}

		/// <summary>
		/// Origin is zero here, so end (0, 2, 0) gives Distance 2 along +Y.
		/// </summary>
		public ksSweepParams(ksIEntity entity, ksVector3 end,
			ksIQueryFilter filter = null, ksIEntityQueryColliderFilter colliderFilter = null,
			bool excludeSelf = true, ksQueryFlags flags = ksQueryFlags.DEFAULT)
			: base(ksVector3.Zero, ksQuaternion.Identity, filter,
			excludeSelf ? entity : null, flags, true, true)
		{
			m_queryObject = entity;
			m_queryObjectType = ksQueryObjectTypes.ENTITY;
			EntityColliderFilter = colliderFilter;
			End = end;
		}

		public ksSweepParams(ksIEntity entity, ksVector3 origin, ksQuaternion rotation,
			ksVector3 direction, float distance,
			ksIQueryFilter filter = null, ksIEntityQueryColliderFilter colliderFilter = null,
			bool excludeSelf = true, ksQueryFlags flags = ksQueryFlags.DEFAULT)
			: base(origin, rotation, filter, excludeSelf ? entity : null, flags)
		{
			m_queryObject = entity;
			m_queryObjectType = ksQueryObjectTypes.ENTITY;
			EntityColliderFilter = colliderFilter;
			Direction = direction;
			Distance = distance;
		}

		public ksSweepParams(ksIEntity entity, ksVector3 origin, ksVector3 end, ksQuaternion rotation,
			ksIQueryFilter filter = null, ksIEntityQueryColliderFilter colliderFilter = null,
			bool excludeSelf = true, ksQueryFlags flags = ksQueryFlags.DEFAULT)
			: base(origin, rotation, filter, excludeSelf ? entity : null, flags)
		{
			m_queryObject = entity;
			m_queryObjectType = ksQueryObjectTypes.ENTITY;
			EntityColliderFilter = colliderFilter;
			End = end;
		}
		#endregion

		#region Constructors: Collider

		/// <summary>
		/// This constructor will attempt to set the submitted collider as the query object
		/// extracted from its parent entity.
		/// </summary>
		public ksSweepParams(ksICollider collider, ksVector3 direction, float distance,
			ksIQueryFilter filter = null, bool excludeColliderEntity = true,
			ksQueryFlags flags = ksQueryFlags.DEFAULT)
			: base(ksVector3.Zero, ksQuaternion.Identity, filter, excludeColliderEntity ? collider.Entity : null,
			flags, true, true)
		{
			// Because of the conditional, collider.Entity is evaluated only when
			// excludeColliderEntity is true; with false it is never read.
			m_queryObject = collider;
			m_queryObjectType = ksQueryObjectTypes.COLLIDER;
			Direction = direction;
			Distance = distance;
		}

		/// <summary>
		/// This constructor will attempt to set the submitted collider as the query object
		/// extracted from its parent entity. Default origin and rotation are zero and identity
		/// respectively.
		/// </summary>
		public ksSweepParams(ksICollider collider, ksVector3 end,
			ksIQueryFilter filter = null, bool excludeColliderEntity = true,
			ksQueryFlags flags = ksQueryFlags.DEFAULT)
			: base(ksVector3.Zero, ksQuaternion.Identity, filter, excludeColliderEntity ? collider.Entity : null,
			flags, true, true)
		{
			m_queryObject = collider;
			m_queryObjectType = ksQueryObjectTypes.COLLIDER;
			End = end;
		}

		/// <summary>
		/// This constructor will attempt to set the submitted collider as the query object
		/// extracted from its parent entity.
		/// </summary>
		public ksSweepParams(ksICollider collider, ksVector3 origin, ksQuaternion rotation,
			ksVector3 direction, float distance, ksIQueryFilter filter = null, bool excludeColliderEntity = true,
			ksQueryFlags flags = ksQueryFlags.DEFAULT)
			: base(origin, rotation, filter, excludeColliderEntity ? collider.Entity : null, flags)
		{
			m_queryObject = collider;
			m_queryObjectType = ksQueryObjectTypes.COLLIDER;
			Direction = direction;
			Distance = distance;
		}

		/// <summary>
		/// This constructor will attempt to set the submitted collider as the query object
		/// extracted from its parent entity.
		/// </summary>
		public ksSweepParams(ksICollider collider, ksVector3 origin, ksVector3 end, ksQuaternion rotation,
			ksIQueryFilter filter = null, bool excludeColliderEntity = true,
			ksQueryFlags flags = ksQueryFlags.DEFAULT)
			: base(origin, rotation, filter, excludeColliderEntity ? collider.Entity : null, flags)
		{
			m_queryObject = collider;
			m_queryObjectType = ksQueryObjectTypes.COLLIDER;
			End = end;
		}

		#endregion

		/// <summary>
		/// Copies m_direction exactly as stored, without normalizing it again. This method is not
		/// an override, so a call through a ksOverlapParams reference runs only the base copy and
		/// skips Direction and Distance.
		/// </summary>
		public void CopyTo(ksSweepParams target)
		{
			base.CopyTo(target);
			target.m_direction = m_direction;
			target.Distance = Distance;
		}
	}
}
