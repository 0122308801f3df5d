/*
 * Serves as the base for colliders built on one native shape. It owns that shape, remembers which
 * native actor the shape is on, and forwards material, flags, collision filter, offset and
 * rotation to it. Attached applies the entity's filter and material when the collider follows the
 * entity, then either gives the entity a new static actor or attaches to its existing one.
 * Detached and disabling take the shape off its actor. Any change to offset, rotation or
 * attachment marks the entity's rigid body mass properties dirty. Subclasses create the geometry
 * by assigning PhysXShape.
 */
using System;

namespace VALSANO.Reactor.Server {
    [UnityProxy("Collider", false)]
    public abstract class ksShapeCollider : ksCollider {
        private PhysX.pxShape m_shape;
        public PhysX.pxShape PhysXShape {
            get { return m_shape; }
            internal set {
                // The actor is saved before DetachShape clears m_actor, so a replacement shape
                // goes onto the same actor the old one was on.
                if(m_shape != value) {
                    PhysX.pxRigidActor prevActor = m_actor;
                    if(m_shape != null) {
                        m_shape.UserData = null;
                        DetachShape();
                    }
                    m_shape = value;
                    if(m_shape != null) {
                        m_shape.UserData = this;
                        AttachShape(prevActor);
                    }
                }
            }
        }
        private PhysX.pxRigidActor m_actor;


        private bool m_useEntityPhysicsMaterial = true;
        /// <summary>
        /// Turning this on copies the entity's current material at once; turning it off keeps
        /// whatever material the shape has.
        /// </summary>
        public bool UseEntityPhysicsMaterial {
            get { return m_useEntityPhysicsMaterial; }
            set {
                if(m_useEntityPhysicsMaterial != value) {
                    if(value && Entity != null)
                        Material = Entity.PhysicsMaterial;
                    m_useEntityPhysicsMaterial = value;
                }
            }
        }

        private ksPhysicsMaterial m_material;
        public ksPhysicsMaterial Material {
            get {
                // The cache is rebuilt when the shape's native material has been swapped, and Get
                // reuses the wrapper already registered on that material.
                if(m_material == null || m_material.PhysXMaterial != m_shape.Material)
                    m_material = ksPhysicsMaterial.Get(m_shape.Material);
                return m_material;
            }
            set {
                // Null means follow the entity: the flag is set and the entity's material is used,
                // or nothing is applied yet if there is no entity.
                m_useEntityPhysicsMaterial = value == null;
                if(m_useEntityPhysicsMaterial) {
                    if(Entity == null) return; //can't set yet, will be set in Attached()
                    value = Entity.PhysicsMaterial;
                }
                m_material = value;
                // With no entity material, the shape gets no native material either.
                m_shape.Material = value == null ? null : value.PhysXMaterial;
            }
        }

        public override bool IsQueryCollider {
            get { return (m_shape.Flags & PhysX.pxShapeFlags.SCENE_QUERY_SHAPE) > 0; }
            set { m_shape.SetFlag(PhysX.pxShapeFlags.SCENE_QUERY_SHAPE, value); }
        }

        private bool m_isSimulationCollider = true;
        public override bool IsSimulationCollider {
            get { return m_isSimulationCollider; }
            set {
                // Trigger and simulation bits are worked out together in UpdateFlags, so this only
                // records the wish and rebuilds the flags.
                if(m_isSimulationCollider != value) {
                    m_isSimulationCollider = value;
                    UpdateFlags();
                }
            }
        }


        private bool m_isTrigger;
        public override bool IsTrigger {
            get { return (m_shape.Flags & PhysX.pxShapeFlags.TRIGGER_SHAPE) > 0; }
            set {
                if(m_isTrigger != value) {
                    m_isTrigger = value;
                    UpdateFlags();
                }
            }
        }

        private void UpdateFlags() {
            PhysX.pxShapeFlags f = m_shape.Flags;

            // Trigger takes priority over simulation, and both bits are cleared first. With
            // IsTrigger and IsSimulationCollider both true, only TRIGGER_SHAPE ends up set; other
            // bits such as SCENE_QUERY_SHAPE are kept.
            if(m_isTrigger) {
                f &= ~(PhysX.pxShapeFlags.TRIGGER_SHAPE | PhysX.pxShapeFlags.SIMULATION_SHAPE);
                f |=  PhysX.pxShapeFlags.TRIGGER_SHAPE;
            }else if(m_isSimulationCollider) {
                f &= ~(PhysX.pxShapeFlags.TRIGGER_SHAPE | PhysX.pxShapeFlags.SIMULATION_SHAPE);
                f |=  PhysX.pxShapeFlags.SIMULATION_SHAPE;
            }else f &= ~(PhysX.pxShapeFlags.TRIGGER_SHAPE | PhysX.pxShapeFlags.SIMULATION_SHAPE);

            m_shape.Flags = f;
        }

        private ksCollisionFilter m_filter;
        public override ksCollisionFilter CollisionFilter {
            get {
                PhysX.pxFilter f = m_shape.SimulationFilter;
                // The cached filter is rebuilt whenever any of the native shape's three group
                // masks differs from it.
                if(m_filter == null || f.Groups != m_filter.Group || f.EventGroups != m_filter.Notify || f.CollisionGroups != m_filter.Collide)
                    m_filter = new ksCollisionFilter(f.Groups, f.EventGroups, f.CollisionGroups);
                return m_filter;
            }
            set {
                // Null means follow the entity's filter; with no entity, nothing is applied until
                // Attached.
                m_useEntityCollisionFilter = value == null;
                if(m_useEntityCollisionFilter) {
                    if(Entity == null) return; //can't set yet, will be set in Attached()
                    value = Entity.CollisionFilter;
                }
                m_filter = value;
                PhysX.pxFilter f = new PhysX.pxFilter(value.Group, value.Notify, value.Collide, uint.MaxValue);
                // The same filter goes to both scene queries and simulation.
                m_shape.QueryFilter = f;
                m_shape.SimulationFilter = f;
            }
        }


        public override ksBounds Bounds {
            get {
                ksVector3 position = Offset;
                ksQuaternion rotation = ksQuaternion.Identity;
                // Without a live entity the bounds use the raw offset with no rotation; otherwise
                // the scaled offset is turned by the entity rotation, and the shape by entity and
                // collider rotation.
                if(Entity != null && !Entity.IsDestroyed) {
                    position = Transform.Position;
                    rotation = Transform.Rotation;
                    rotation *= Rotation;
                    position += Transform.Rotation * ksVector3.Scale(Offset, Transform.Scale);
                }
                ksBounds bounds = default(ksBounds);
                // The native call computes the geometry's world-space bounds at the pose built
                // above.
                PhysX.pxGeometry.GetWorldBounds(PhysXShape.Geometry.Ptr, ref position, ref rotation, ref bounds);
                return bounds;
            }
        }

        //ENABLED
        bool m_enabled = true;
        public override bool IsEnabled {
            get { return m_enabled; }
            set {
                if(m_enabled != value) {
                    m_enabled = value;
                    // m_enabled is set first because AttachShape returns early while it is false.
                    // Enabling reattaches to the entity's actor, if there is one.
                    if(!value)
                        DetachShape();
                    else if(Entity != null)
                        AttachShape(Entity.PhysXActor as PhysX.pxRigidActor);
                }
            }
        }


        public override float ContactOffset {
            get { return m_shape.ContactOffset; }
            set { m_shape.ContactOffset = value; }
        }


        public float RestOffset {
            get { return m_shape.RestOffset; }
            set { m_shape.RestOffset = value; }
        }


        public float MinTorsionalPatchRadius {
            get { return m_shape.MinTorsionalPatchRadius; }
            set { m_shape.MinTorsionalPatchRadius = value; }
        }


        public float TorsionalPatchRadius {
            get { return m_shape.TorsionalPatchRadius; }
            set { m_shape.TorsionalPatchRadius = value; }
        }

        
        public override ksVector3 Offset {
            get { return m_position; }
            set {
                m_position = value;
                // The offset is stored unscaled, and the shape gets it multiplied by the current
                // scale: offset (1,0,0) at scale (2,2,2) places the shape at (2,0,0).
                PhysXShape.Position = ksVector3.Scale(m_position, m_scale);

                MarkMassPropertiesDirty();
            }
        }


        public virtual ksQuaternion Rotation {
            get { return m_rotation; }
            set {
                m_rotation = value;
                // The rotation goes to the shape unchanged; subclasses that need an extra turn
                // override this property.
                PhysXShape.Rotation = value;

                MarkMassPropertiesDirty();
            }
        }


        public ksVector3 ScaledOffset {
            get { return ksVector3.Scale(m_position, m_scale); }
        }


        public ksShape.ShapeTypes ShapeType {
            get {
                if(m_shape != null) {
                    PhysX.pxGeometry geom = m_shape.Geometry;
                    if(geom != null) {
                        switch(geom.Type) {
                            case PhysX.pxGeometryTypes.SPHERE: return ksShape.ShapeTypes.SPHERE;
                            case PhysX.pxGeometryTypes.BOX: return ksShape.ShapeTypes.BOX;
                            case PhysX.pxGeometryTypes.CAPSULE: return ksShape.ShapeTypes.CAPSULE;
                            case PhysX.pxGeometryTypes.PLANE: return ksShape.ShapeTypes.PLANE;
                            case PhysX.pxGeometryTypes.CONVEXMESH: return ksShape.ShapeTypes.CONVEX_MESH;
                            case PhysX.pxGeometryTypes.TRIANGLEMESH: return ksShape.ShapeTypes.TRIANGLE_MESH;
                            case PhysX.pxGeometryTypes.HEIGHTFIELD: return ksShape.ShapeTypes.HEIGHT_FIELD;
                        }
                    }
                }
                // A missing shape or geometry, or a geometry type not listed above, is reported as
                // NO_COLLIDER.
                return ksShape.ShapeTypes.NO_COLLIDER;
            }
        }

        
        public override void Attached() {
            UpdateScale();

            if(m_useEntityCollisionFilter) {
                CollisionFilter = Entity.CollisionFilter;
                m_useEntityCollisionFilter = true; //don't let CollisionFilter set this to false
            }
            if(m_useEntityPhysicsMaterial) {
                Material = Entity.PhysicsMaterial;
                m_useEntityPhysicsMaterial = true; //don't let Material set this to false
            }

            // With no actor on the entity, a static actor is created and assigned to it. Otherwise
            // the shape joins the existing actor, which may be dynamic.
            if(Entity.PhysXActor == null)
                Entity.PhysXActor = new PhysX.pxRigidStatic();
            else AttachShape(Entity.PhysXActor as PhysX.pxRigidActor);
        }

        
        public override void Detached() {
            DetachShape();
        }


        internal void AttachShape(PhysX.pxRigidActor actor) {
            // Nothing happens while disabled or when already on this actor. The IsEnabled setter
            // does the attaching once the collider is enabled again.
            if(m_actor == actor || !m_enabled)
                return;
            m_actor = actor;
            if(m_actor != null) {
                m_actor.AttachShape(m_shape);
                MarkMassPropertiesDirty();
            }
        }

        
        internal void DetachShape() {
            if(m_actor != null) {
                // A shape not on any actor is skipped, so detaching twice is harmless.
                m_actor.DetachShape(m_shape);
                m_actor = null;
                MarkMassPropertiesDirty();
            }
        }


        protected void UpdateInertiaTensor() {
            // Only dynamic actors have inertia. The current mass is passed back in so only the
            // inertia tensor is recomputed from the shapes.
            PhysX.pxRigidDynamic body = m_actor as PhysX.pxRigidDynamic;
            if(body != null)
                body.SetMassAndUpdateInertiaTensor(body.Mass);
        }


        protected void MarkMassPropertiesDirty() {
            // Scripts can be null when the collider is not on an entity; the rigid body is found
            // by type among the entity's scripts.
            if(Scripts != null) {
                ksBaseRigidBody b = Scripts.Get<ksBaseRigidBody>();
                if(b != null)
                    b.MarkMassPropertiesDirty(true, true);
            }
        }
        

        public override ksServerEntityScript Clone() {
            ksShapeCollider c = (ksShapeCollider)base.Clone();
            // A clone that follows the entity stays linked to whatever entity it joins instead of
            // copying the current material.
            if(UseEntityPhysicsMaterial)
                c.UseEntityPhysicsMaterial = true;
            else c.Material = Material;
            c.IsQueryCollider = IsQueryCollider;
            c.IsSimulationCollider = IsSimulationCollider;
            c.IsTrigger = IsTrigger;
            c.RestOffset = RestOffset;
            c.MinTorsionalPatchRadius = MinTorsionalPatchRadius;
            c.TorsionalPatchRadius = TorsionalPatchRadius;
            c.Rotation = Rotation;
            return c;
        }
    }
}
