/*
 * Query filter that accepts a hit only when the hit collider's collision group shares at least one
 * bit with a mask, and reports accepted hits as touches. GroupMask can be changed between queries.
 */
namespace VALSANO.Reactor
{
    /// <summary>
    /// This query filter is capaable of filtering collisions based
    /// on a bit mask.  Matches are reported as touching hits.
    /// </summary>
    public class ksGroupMaskFilter : ksIQueryFilter
    {
        private uint m_groupMask;
        public uint GroupMask
        {
            get { return m_groupMask; }
            set { m_groupMask = value; }
        }

        public ksGroupMaskFilter(uint groupMask)
        {
            m_groupMask = groupMask;
        }

        /// <summary>
        /// Ignore hit colliders whose group does not match the mask.
        /// </summary>
        /// <param name="queryCollider">The query collider doing the detecting.</param>
        /// <param name="hitCollider">The hit collider that was detected.</param>
        /// <param name="resultType">This represents the stage of the query. COLLISION_TEST or QUERY_HIT.</param>
        /// <param name="args">The arguments passed into the query to obtain the results.</param>
        /// <returns></returns>
        public ksQueryHitTypes Filter(ksICollider queryCollider, ksICollider hitCollider, ksQueryResultTypes resultType, ksBaseQueryParams args)
        {
            // Example: mask 0b0110 with group 0b0100 gives 0b0100, so TOUCH; group 0b1000 gives 0,
            // so NONE. Only the hit collider's group and the mask decide the result.
            if ((hitCollider.CollisionFilter.Group & m_groupMask) == 0)
                return ksQueryHitTypes.NONE;
            else
                return ksQueryHitTypes.TOUCH;
        }
    }
}
