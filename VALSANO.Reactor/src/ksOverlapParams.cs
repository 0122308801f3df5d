/*
 * Describes an overlap query: a shape, entity or collider placed at Origin with Rotation. The
 * entity and collider forms can exclude the queried object's own entity, and the forms that take
 * no origin use the zero vector and identity rotation and set UseEntityPosition and
 * UseEntityRotation, telling the physics to place the query at the entity's own transform.
 */
namespace VALSANO.Reactor
{
	public class ksOverlapParams : ksBaseQueryParams
	{
		protected object m_queryObject;
		protected ksQueryObjectTypes m_queryObjectType = ksQueryObjectTypes.NONE;
		private ksVector3 m_origin = ksVector3.Zero;

		public ksQuaternion Rotation = ksQuaternion.Identity;
		public ksIEntityQueryColliderFilter EntityColliderFilter;
		public bool UseEntityPosition;
		public bool UseEntityRotation;

		public ksOverlapParams()
		{
		}

		protected ksOverlapParams(ksVector3 origin, ksQuaternion rotation, ksIQueryFilter filter, ksIEntity excludeEntity,
			ksQueryFlags flags, bool useEntityPosition = false, bool useEntityRotation = false)
		{
			m_origin = origin;
			Rotation = rotation;
			Filter = filter;
			ExcludeEntity = excludeEntity;
			Flags = flags;
			UseEntityPosition = useEntityPosition;
			UseEntityRotation = useEntityRotation;
		}

		public ksOverlapParams(ksShape shape, ksVector3 origin, ksQuaternion rotation,
			ksIQueryFilter filter = null, ksIEntity excludeEntity = null, ksQueryFlags flags = ksQueryFlags.DEFAULT)
			: this(origin, rotation, filter, excludeEntity, flags)
		{
			m_queryObject = shape;
			m_queryObjectType = ksQueryObjectTypes.SHAPE;
		}

		public ksOverlapParams(ksIEntity entity, ksVector3 origin, ksQuaternion rotation,
			ksIQueryFilter filter = null, ksIEntityQueryColliderFilter colliderFilter = null,
			bool excludeSelf = true, ksQueryFlags flags = ksQueryFlags.DEFAULT)
			: this(origin, rotation, filter, excludeSelf ? entity : null, flags)
		{
			m_queryObject = entity;
			m_queryObjectType = ksQueryObjectTypes.ENTITY;
			EntityColliderFilter = colliderFilter;
		}

		public override ksQueryTypes QueryType { get { return ksQueryTypes.OVERLAP; } }
		public override ksQueryObjectTypes ObjectType { get { return m_queryObjectType; } }
		public override ksVector3 Origin { get { return m_origin; } set { m_origin = value; } }

		public ksShape Shape { get { return m_queryObject as ksShape; } }
		public ksICollider Collider { get { return m_queryObject as ksICollider; } }

		/// <summary>The query object's type follows what it is: a shape, a collider or an entity.</summary>
		public object QueryObject
		{
			get { return m_queryObject; }
			set
			{
				m_queryObject = value;
				m_queryObjectType = value is ksShape ? ksQueryObjectTypes.SHAPE : value is ksICollider ? ksQueryObjectTypes.COLLIDER :
					value is ksIEntity ? ksQueryObjectTypes.ENTITY : ksQueryObjectTypes.NONE;
			}
		}

		/// <summary>Setting an entity makes it the query object.</summary>
		public ksIEntity Entity
		{
			get { return m_queryObject as ksIEntity; }
			set
			{
				m_queryObject = value;
				m_queryObjectType = ksQueryObjectTypes.ENTITY;
			}
		}

		public void CopyTo(ksOverlapParams target)
		{
			base.CopyTo(target);
			target.m_queryObject = m_queryObject;
			target.m_queryObjectType = m_queryObjectType;
			target.m_origin = m_origin;
			target.Rotation = Rotation;
			target.EntityColliderFilter = EntityColliderFilter;
			target.UseEntityPosition = UseEntityPosition;
			target.UseEntityRotation = UseEntityRotation;
		}
	}
}
