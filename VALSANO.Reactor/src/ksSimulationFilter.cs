/*
 * Decides which collider pairs take part in simulation queries. The first Filter rules on each
 * hit, and the second rules on whether a query collider is used at all.
 */
namespace VALSANO.Reactor
{
	public class ksSimulationFilter : ksIQueryFilter, ksIEntityQueryColliderFilter
	{
		/// <summary>
		/// This side will be meticulous about results that match the query collider filters.
		/// </summary>
		public virtual ksQueryHitTypes Filter(ksICollider queryCollider,
			ksICollider hitCollider, ksQueryResultTypes resultType,
			ksBaseQueryParams args)
		{
			if ((queryCollider == null) || (!hitCollider.IsSimulationCollider && !hitCollider.IsTrigger))
			{
				return ksQueryHitTypes.NONE;
			}

			if (queryCollider.IsTrigger || hitCollider.IsTrigger) // Involves a Trigger
			{
				// A trigger pair needs a shared bit between the hit's Group and the query's Notify
				// mask. For example, Group 0b0100 with Notify 0b0110 gives 0b0100, so the result
				// is TOUCH; Notify 0b0011 gives 0, so the result is NONE.
				if ((hitCollider.CollisionFilter.Group & queryCollider.CollisionFilter.Notify) == 0)
				{
					return ksQueryHitTypes.NONE;
				}

				return ksQueryHitTypes.TOUCH; // Any collider can touch a trigger under simulation querying
			}

			// A pair without triggers defers to the query collider's own filter.
			return queryCollider.CollisionFilter.Filter(queryCollider, hitCollider, resultType, args);
		}

		/// <summary>
		/// Only non-trigger colliders should connect to physx.
		/// </summary>
		public bool Filter(ksICollider queryCollider, ksOverlapParams args)
		{
			if (queryCollider.IsTrigger)
			{
				// A trigger query collider is kept unless EXCLUDE_TOUCHES is set.
				return (args.Flags & ksQueryFlags.EXCLUDE_TOUCHES) == 0;
			}

			return queryCollider.IsSimulationCollider;
		}
	}
}
