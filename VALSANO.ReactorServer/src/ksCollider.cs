using System;

namespace VALSANO.Reactor.Server
{
    /// <summary>
    /// Link between entity and physical shape.
    /// </summary>
    [UnityProxy("Collider", false)]
    public abstract class ksCollider : ksServerEntityScript, ksICollider
    {
        /// <summary>
        /// can be queried for scene queries.
        /// </summary>
        public abstract bool IsQueryCollider { get; set; }
        /// <summary>
        /// can be used by physics simulation.
        /// </summary>
        public abstract bool IsSimulationCollider { get; set; }
        /// <summary>
        /// if true, collider will act as a trigger.
        /// </summary>
        public abstract bool IsTrigger { get; set; }
        /// <summary>
        /// collider filtering options used for queries and simulation.
        /// </summary>
        public abstract ksCollisionFilter CollisionFilter { get; set; }
        /// <summary>
        /// collider bounds in world space.
        /// </summary>
        public abstract ksBounds Bounds { get; }

        /// <summary>
        /// If false, collider will not simulate or query.
        /// </summary>
        public abstract bool IsEnabled { get; set; }

        /// <summary>
        /// Amount of space between this collider and hit interactions with other colliders.
        /// </summary>
        public abstract float ContactOffset { get; set; }

        /// <summary>
        /// Translation offset of collider from body or primitive center.
        /// </summary>
        public abstract ksVector3 Offset { get; set; }

        /// <summary>
        /// pass scale change to child geometries.
        /// </summary>
        protected abstract void ScaleGeometry();

        protected ksVector3 m_scale = ksVector3.One;
        protected ksVector3 m_position = ksVector3.Zero;
        protected ksQuaternion m_rotation = ksQuaternion.Identity;
        protected bool m_enabled = true;
        protected bool m_useEntityCollisionFilter = true;

        /// <summary>
        /// if true, this collider will use the collision filter of its entity.
        /// </summary>
        public bool UseEntityCollisionFilter
        {
            get { return m_useEntityCollisionFilter; }
            set
            {
                if (m_useEntityCollisionFilter != value)
                {
                    // Turning on the entity filter copies it at once. Setting CollisionFilter
                    // clears the flag, so the flag is assigned after the copy.
                    if (value && Entity != null)
                    {
                        CollisionFilter = Entity.CollisionFilter;
                    }
                    m_useEntityCollisionFilter = value;
                }
            }
        }

        ksIEntity ksICollider.Entity { get { return Entity; } }

        /// <summary>
        /// used to apply scale changes to children.
        /// </summary>
        internal void UpdateScale()
        {
            // Geometry is rebuilt only when the scale has actually changed, since rebuilding
            // replaces the PhysX geometry.
            if (Transform != null && m_scale != Transform.Scale)
            {
                m_scale = Transform.Scale;
                ScaleGeometry();
            }
        }

        /// <summary>
        /// creates a clone of this collider.
        /// </summary>
        public override ksServerEntityScript Clone()
        {
            ksCollider clone = null;
            try
            {
                // A clone that fails or comes back null is logged, and Clone returns null instead
                // of throwing.
                clone = ConstructClone();
                if (clone == null)
                {
                    throw new Exception("ConstructClone returned null.");
                }
            }
            catch (Exception e)
            {
                ksLog.Error(this, "Unable to construct instance of " + this.GetType().FullName, e);
                return null;
            }
            // Only one filter source is copied. Setting CollisionFilter would turn off the entity
            // filter flag.
            if (UseEntityCollisionFilter)
            {
                clone.UseEntityCollisionFilter = true;
            }
            else
            {
                clone.CollisionFilter = CollisionFilter;
            }
            clone.IsEnabled = IsEnabled;
            clone.ContactOffset = ContactOffset;
            // Offset is set last, because for some colliders setting it repositions using the
            // geometry set up before.
            clone.Offset = Offset;
            return clone;
        }

        /// <summary>
        /// used by Clone to construct a copy of this particular collider. This is
        /// overridden by child classes because this default method will only work for
        /// classes which have a parameterless constructor.
        /// </summary>
        protected virtual ksCollider ConstructClone()
        {
            // This default only works for types with a parameterless constructor. Otherwise it
            // throws, and Clone logs the error.
            return (ksCollider)Activator.CreateInstance(GetType());
        }
    }
}
