/*
 * Raycast query parameters that keep the ray as origin, unit direction and distance. End is
 * computed from these three or, when set, splits a point back into them. The second constructor
 * sets Origin before End because the End setter subtracts the current Origin. Validate turns down
 * ksSimulationFilter filters, logging a warning when log is true.
 */
namespace VALSANO.Reactor
{
    /// <summary>Parameters for raycast queries.</summary>
    public class ksRaycastParams : ksBaseQueryParams
    {
        private ksVector3 m_origin;
        private ksVector3 m_direction;

        /// <summary>The distance of the ray.</summary>
        public float Distance;

        /// <summary>The origin of the ray.</summary>
        public override ksVector3 Origin { get { return m_origin; } set { m_origin = value; } }

        /// <summary>The normalized direction of the ray.</summary>
        public ksVector3 Direction
        {
            get { return m_direction; }
            // Normalized on every set, so Direction times Distance gives the ray's length.
            set { m_direction = value.Normalized(); }
        }

        /// <summary>The endpoint of the ray calculated with the <see cref="Origin"/>, <see cref="Direction"/>, and <see cref="Distance"/> properties.</summary>
        public ksVector3 End
        {
            get { return Origin + Direction * Distance; }
            set
            {
                // Writes the backing field directly, so the vector is divided by its own length
                // once instead of being normalized again through the setter. A zero-length end
                // leaves direction zero and Distance 0.
                m_direction = value - Origin;
                Distance = m_direction.Magnitude();
                if (Distance != 0)
                    m_direction /= Distance;
            }
        }

        public override ksQueryTypes QueryType { get { return ksQueryTypes.RAYCAST; } }

        public ksRaycastParams() : base() { }

        /// <summary>Creates parameters with the given values.</summary>
        public ksRaycastParams(ksVector3 origin, ksVector3 direction, float distance, ksIQueryFilter filter = null, ksIEntity excludeEntity = null, ksQueryFlags flags = ksQueryFlags.DEFAULT)
        {
            Origin = origin;
            Direction = direction;
            Distance = distance;
            Filter = filter;
            ExcludeEntity = excludeEntity;
            Flags = flags;
        }

        /// <summary>Creates parameters with the given values. The origin and end points are used to calculate the ray distance and direction.</summary>
        public ksRaycastParams(ksVector3 origin, ksVector3 end, ksIQueryFilter filter = null, ksIEntity excludeEntity = null, ksQueryFlags flags = ksQueryFlags.DEFAULT)
        {
            Origin = origin;
            // Must follow the Origin assignment, since End measures from the current Origin.
            End = end;
            Filter = filter;
            ExcludeEntity = excludeEntity;
            Flags = flags;
        }

        /// <summary>Returns <c>true</c> if the parameters are valid.</summary>
        public override bool Validate(bool log = true)
        {
            if (Filter is ksSimulationFilter)
            {
                if (log)
                    ksLog.Warning(this, typeof(ksSimulationFilter).Name + " cannot be used with raycasts.");
                return false;
            }

            return true;
        }

        /// <summary>Copies the parameters to the target.</summary>
        public void CopyTo(ksRaycastParams target)
        {
            base.CopyTo(target);
            // Copies the backing fields so the target gets the same direction without normalizing
            // it again.
            target.m_origin = m_origin;
            target.m_direction = m_direction;
            target.Distance = Distance;
        }
    }
}
