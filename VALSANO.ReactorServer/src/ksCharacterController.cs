using System;
using System.Collections.Generic;
using VALSANO.Reactor.Server.PhysX;

namespace VALSANO.Reactor.Server
{
    [UnityProxy("CharacterController", false)]
    public class ksCharacterController : ksCollider, ksICharacterController
    {
        private const float DEFAULT_SLOPE_LIMIT = 45F;
        private const float DEFAULT_STEP_OFFSET = 0.3F;
        private const float DEFAULT_SKIN_WIDTH = 0.08F;
        private const float DEFAULT_RADIUS = 0.5F;
        private const float DEFAULT_HEIGHT = 2.0F;
        private const float DEFAULT_MIN_MOVE_DISTANCE = 0.001F;

        private pxCapsuleController m_physXCapsuleController;
        private ksCollisionFilter m_filter;
        private bool m_initialized;
        private ksCharacterControllerCollisionFlags m_collisionFlags;
        private bool m_touchedGround;

        /// <summary>
        /// initializes a character controller with a new capsule controller.
        /// </summary>
        public ksCharacterController(ksIServerRoom room,
            float slopeLimit = DEFAULT_SLOPE_LIMIT,
            float stepOffset = DEFAULT_STEP_OFFSET,
            float skinWidth = DEFAULT_SKIN_WIDTH,
            float radius = DEFAULT_RADIUS,
            float height = DEFAULT_HEIGHT,
            float minMoveDistance = DEFAULT_MIN_MOVE_DISTANCE,
            ksVector3 offset = default(ksVector3))
            : this(room.DefaultPhysXScene == null ? null : room.DefaultPhysXScene.ControllerManager,
            slopeLimit, stepOffset, skinWidth, radius, height, minMoveDistance, offset)
        {
        }

        /// <summary>
        /// initializes a character controller with a new capsule controller.
        /// </summary>
        public ksCharacterController(pxControllerManager controllerManager,
            float slopeLimit = DEFAULT_SLOPE_LIMIT,
            float stepOffset = DEFAULT_STEP_OFFSET,
            float skinWidth = DEFAULT_SKIN_WIDTH,
            float radius = DEFAULT_RADIUS,
            float height = DEFAULT_HEIGHT,
            float minMoveDistance = DEFAULT_MIN_MOVE_DISTANCE,
            ksVector3 offset = default(ksVector3))
        {
            pxPhysics.CheckEnabled(GetType());
            // PhysX takes the capsule height without its hemispherical caps, so the radius is
            // taken off both ends. With the defaults, 2.0 - 0.5 * 2 = 1.0. A height below twice
            // the radius gives a negative value here.
            m_physXCapsuleController = controllerManager.CreateCapsuleController(slopeLimit, stepOffset, skinWidth,
                radius, height - radius * 2F, pxPhysics.DefaultMaterial);
            m_radius = radius;
            m_height = height;
            m_offset = offset;

            // Hit reporting finds the collider through UserData on the controller and on its
            // shape, so both must point back to this object.
            m_physXCapsuleController.UserData = this;
            m_physXCapsuleController.SetQueryFilter(pxFilter.Default);
            m_physXCapsuleController.Shape.UserData = this;
            m_minMoveDistance = minMoveDistance;

        }

        /// <summary>
        /// gets the capsule controller owned by this ksCharacterController.
        /// </summary>
        public pxCapsuleController PhysXCharacterController { get { return m_physXCapsuleController; } }
        /// <summary>
        /// gets the capsule beined controlled by the controller owned by this ksCharacterController.
        /// </summary>
        public pxCapsule PhysXCapsule { get { return m_physXCapsuleController.Capsule; } }

        /// <summary>
        /// character controllers are always query colliders.
        /// </summary>
        public override bool IsQueryCollider
        {
            get { return true; }
            set { ksLog.Warning(this, "Setting IsQueryCollider on the character controller is not allowed."); }
        }

        /// <summary>
        /// character controllers are always dynamic simulation colliders.
        /// </summary>
        public override bool IsSimulationCollider
        {
            get { return true; }
            set { ksLog.Warning(this, "Setting IsSimulationCollider on the character controller is not allowed."); }
        }

        /// <summary>
        /// character controllers are never triggers.
        /// </summary>
        public override bool IsTrigger
        {
            get { return false; }
            set { ksLog.Warning(this, "Setting IsTrigger on the character controller is not allowed."); }
        }

        /// <summary>
        /// Gets or sets collision filtering information for the collider.
        /// </summary>
        public override ksCollisionFilter CollisionFilter
        {
            get
            {
                pxFilter filter = m_physXCapsuleController.GetQueryFilter();
                // The filter is read back from the controller and rebuilt only when its groups
                // have changed. The same instance is returned while nothing differs.
                if (m_filter == null || filter.Groups != m_filter.Group || filter.EventGroups != m_filter.Notify || filter.CollisionGroups != m_filter.Collide)
                {
                    m_filter = new ksCollisionFilter(filter.Groups, filter.EventGroups, filter.CollisionGroups);
                }
                return m_filter;
            }
            set
            {
                if (value == null)
                {
                    value = ksCollisionFilter.Default;
                }
                m_filter = value;
                // The fourth word is always uint.MaxValue, so every bit of that word is set
                // whatever filter is given.
                pxFilter filter = new pxFilter(value.Group, value.Notify, value.Collide, uint.MaxValue);
                m_physXCapsuleController.SetQueryFilter(filter);
                // An explicit filter turns off the entity filter, so a later entity filter change
                // does not overwrite this one.
                m_useEntityCollisionFilter = false;
            }
        }

        /// <summary>
        /// gets the bounds of the character controller.
        /// </summary>
        public override ksBounds Bounds
        {
            get
            {
                // Without a live entity there is no transform, so the bounds are local, unscaled
                // and centred on the origin.
                if (Entity != null && !Entity.IsDestroyed)
                {
                    ksVector3 halfs = new ksVector3(ScaledRadius, ScaledHeight * 0.5F, ScaledRadius);
                    return new ksBounds(Transform.Position - halfs, Transform.Position + halfs);
                }
                else
                {
                    ksVector3 halfs = new ksVector3(Radius, Height * 0.5F, Radius);
                    return new ksBounds(-halfs, halfs);
                }
            }
        }

        /// <summary>
        /// enables or disables the character controller.
        /// </summary>
        public override bool IsEnabled
        {
            get { return m_enabled; }
            set
            {
                // An unchanged value returns early, so the controller is never added to or removed
                // from the scene twice.
                if (m_enabled == value) { return; }
                m_enabled = value;
                // A detached controller only records the flag. Attached adds the controller to the
                // scene when the flag is set.
                if (!IsAttached)
                {
                    return;
                }
                if (m_enabled)
                {
                    Enable();
                }
                else
                {
                    Disable();
                }
            }
        }

        /// <summary>
        /// determines the distance between this controller's body and surrounding geometry before collisions occur.
        /// </summary>
        public override float ContactOffset
        {
            get { return m_physXCapsuleController.GetContactOffset(); }
            set { m_physXCapsuleController.SetContactOffset(value); }
        }

        private ksVector3 m_offset = ksVector3.Zero;
        /// <summary>
        /// gets or sets the offset between the body and the collider.
        /// </summary>
        public override ksVector3 Offset
        {
            get { return m_offset; }
            set
            {
                m_offset = value;
                if (Entity != null)
                {
                    // The new offset is pushed to the controller at once, rather than waiting for
                    // the transform to become dirty.
                    SetPosition(Transform.Position);
                }
            }
        }

        /// <summary>
        /// gets or sets the slope limit of the controller, in degrees.
        /// </summary>
        public float SlopeLimit
        {
            // PhysX stores the slope limit as the cosine of the angle, so the value is converted
            // from and to degrees. 45 degrees is stored as about 0.707.
            get { return 57.29578F * ksMath.Acos(m_physXCapsuleController.SlopeLimit); }
            set { m_physXCapsuleController.SlopeLimit = ksMath.Cos(value * 0.017453292F); }
        }

        /// <summary>
        /// gets or sets the step offset of the controller.
        /// </summary>
        public float StepOffset
        {
            get { return m_physXCapsuleController.StepOffset; }
            set { m_physXCapsuleController.StepOffset = value; }
        }

        /// <summary>
        /// gets or sets skin width of the controller.
        /// </summary>
        public float SkinWidth
        {
            // Skin width and ContactOffset both map to the same controller contact offset value.
            get { return m_physXCapsuleController.ContactOffset; }
            set { m_physXCapsuleController.ContactOffset = value; }
        }

        private float m_minMoveDistance = DEFAULT_MIN_MOVE_DISTANCE;
        /// <summary>
        /// gets or sets the minimum move distance of the controller.
        /// </summary>
        public float MinMoveDistance
        {
            get { return m_minMoveDistance; }
            set { m_minMoveDistance = value; }
        }

        private float m_radius = DEFAULT_RADIUS;
        /// <summary>
        /// gets or sets the radius of the capsule making up the controller.
        /// </summary>
        public float Radius
        {
            get { return m_radius; }
            set
            {
                // A negative radius is stored as its absolute value. PhysX is updated only when
                // the stored value changes.
                if (m_radius != Math.Abs(value))
                {
                    m_radius = Math.Abs(value);
                    m_physXCapsuleController.Radius = ScaledRadius;
                    m_physXCapsuleController.Height = ScaledHeight - ScaledRadius * 2;
                }
            }
        }
        /// <summary>
        /// gets the radius of the capsule making up the controller, multiplied by the scale of the ksCharacterController.
        /// </summary>
        public float ScaledRadius { get { return m_radius * Math.Max(m_scale.X, m_scale.Z); } }
        private float m_height = DEFAULT_HEIGHT;
        /// <summary>
        /// gets or sets the height of the capsule making up the controller.
        /// </summary>
        public float Height
        {
            get { return m_height; }
            set
            {
                if (m_height != Math.Abs(value))
                {
                    m_height = Math.Abs(value);
                    // Same cap rule as in the constructor: the capsule height is the scaled height
                    // minus both scaled radii.
                    m_physXCapsuleController.Height = ScaledHeight - ScaledRadius * 2;
                }
            }
        }
        /// <summary>
        /// Gets the height of the capsule making up the controller, multiplied by the y component of the ksCharacterController's scale.
        /// </summary>
        public float ScaledHeight { get { return m_height * m_scale.Y; } }
        private ksVector3 m_upDirection = ksVector3.Up;
        private bool m_enabledOverlapRecovery = true;
        /// <summary>
        /// gets or sets whether or not the controller should use overlap recovery.
        /// </summary>
        public bool EnableOverlapRecovery { get { return m_enabledOverlapRecovery; } set { m_enabledOverlapRecovery = value; } }
        private bool m_detectCollisions = true;
        /// <summary>
        /// gets or sets whether or not the ksCharacterController should invoke OnColliderHit events.
        /// </summary>
        public bool DetectCollisions
        {
            get { return m_detectCollisions; }
            set
            {
                if (m_detectCollisions == value) { return; }
                m_detectCollisions = value;
                // The setting is forwarded to PhysX only when it actually changes.
                m_physXCapsuleController.SetDetectCollisions(m_detectCollisions);
            }
        }

        private ksVector3 m_velocity = ksVector3.Zero;
        /// <summary>
        /// gets the vevlocity of the controller during the last Move simulation, or velocity provided to SimpleMove.
        /// </summary>
        public ksVector3 Velocity { get { return m_velocity; } }
        /// <summary>
        /// Returns true if the current body is grounded (the lower part of the capsule collided last frame), and false otherwise.
        /// </summary>
        public bool IsGrounded { get { return (m_collisionFlags & ksCharacterControllerCollisionFlags.BELOW) != 0; } }
        /// <summary>
        /// Returns the CollisionFlags from the last call to Move. 
        /// </summary>
        public ksCharacterControllerCollisionFlags CollisionFlags { get { return m_collisionFlags; } }

        /// <summary>
        /// raised whenever the ksCharacterController detects a collision.
        /// </summary>
        public event ksCharacterControllerEvents.ColliderHitHandler OnColliderHit
        {
            add { m_onColliderHit += value; }
            remove { m_onColliderHit -= value; }
        }
        private event ksCharacterControllerEvents.ColliderHitHandler m_onColliderHit;

        /// <summary>
        /// called during initialization for attached entity.
        /// </summary>
        public override void Attached()
        {
            // A repeated Attached call must not add the controller to the scene a second time.
            if (m_initialized)
            {
                return;
            }
            m_initialized = true;
            UpdateScale();
            if (m_enabled)
            {
                // Both the scene registration and the manager's Controllers list are updated.
                // Detached and Disable undo both in reverse order.
                Entity.Room.DefaultPhysXScene.AddController(m_physXCapsuleController);
                m_physXCapsuleController.ControllerManager.Controllers.Add(m_physXCapsuleController);
            }
            if (Entity != null && Transform != null)
            {
                SetPosition(Transform.Position);
            }
            // Links the player controller back to this controller so it can drive movement.
            if (Entity.PlayerController != null)
            {
                Entity.PlayerController.CharacterController = this;
            }
        }

        /// <summary>
        /// called during shutdown before the entity is destroyed.
        /// </summary>
        public override void Detached()
        {
            if (m_initialized == false)
            {
                return;
            }
            m_initialized = false;
            if (m_enabled)
            {
                m_physXCapsuleController.ControllerManager.Controllers.Remove(m_physXCapsuleController);
                Entity.Room.DefaultPhysXScene.RemoveController(m_physXCapsuleController);
            }
            ksPlayerController ctrl = Entity.PlayerController;
            // The link is cleared only if it still points at this instance, so a replacement
            // controller is left alone.
            if (ctrl != null && ctrl.CharacterController == this)
            {
                ctrl.CharacterController = null;
            }
        }

        /// <summary>
        /// called to make the necessary geometry updates when the scale changes.
        /// </summary>
        protected sealed override void ScaleGeometry()
        {
            m_physXCapsuleController.Radius = ScaledRadius;
            m_physXCapsuleController.Height = ScaledHeight - ScaledRadius * 2;
            // Moves the controller again after resizing, because the world offset scales with
            // Transform.Scale.
            SetPosition(Transform.Position);
        }

        /// <summary>
        /// move the character controller with the given velocity, and a fixed named/step delta.
        /// </summary>
        /// <returns>Returns true if this body is touching the ground after sliding the motion, false otherwise</returns>
        public bool SimpleMove(ksVector3 velocity)
        {
            // Horizontal input is ignored until the first ground contact. Before that the
            // character only falls.
            if (m_touchedGround)
            {
                m_velocity.XZ = velocity.XZ;
            }
            float dt = Entity.Room.Time.Delta;
            ksVector3 gravity = Entity.Room.Physics.Gravity;
            // Uses the constant acceleration step v*dt + 0.5*g*dt^2. With dt = 0.02, v = 0 and g.y
            // = -9.81, this gives a y of about -0.00196.
            ksVector3 newPos = m_velocity * dt + 0.5f * gravity * dt * dt;
            m_velocity += gravity * dt;

            // Velocity was already integrated above, so Move must not overwrite it from the
            // displacement.
            Move(newPos, false);
            if (IsGrounded)
            {
                // Vertical speed is reset on landing, so gravity does not build up while the
                // character stands on the ground.
                m_velocity.Y = 0.0F;
            }
            // m_touchedGround latches: once it is true it never turns back to false.
            if (!m_touchedGround)
            {
                m_touchedGround = IsGrounded;
            }
            return IsGrounded;
        }

        /// <summary>
        /// moves the ksCharacterController with the given motion data.
        /// </summary>
        public ksCharacterControllerCollisionFlags Move(ksVector3 delta)
        {
            return Move(delta, true);
        }

        private ksCharacterControllerCollisionFlags Move(ksVector3 delta, bool computeVelocity)
        {
            // The transform may have been moved directly by other code, so the controller is
            // synced to it before the move.
            UpdateTransform();
            float dt = Entity.Room.Time.Delta;
            // This controller's overlap recovery setting is applied only for this move. The
            // manager is shared, so it is turned back on after the move.
            m_physXCapsuleController.ControllerManager.SetOverlapRecoveryModule(m_enabledOverlapRecovery);
            m_collisionFlags = (ksCharacterControllerCollisionFlags)m_physXCapsuleController.Move(delta, m_minMoveDistance, dt);
            // The displacement actually achieved after collisions can differ from the requested
            // delta. This achieved value is used to compute the velocity.
            ksVector3 offsetVec = ksVector3.Scale(Transform.Rotation * m_offset, Transform.Scale);
            delta = m_physXCapsuleController.Position - offsetVec - Transform.Position;
            Transform.Position = m_physXCapsuleController.Position - offsetVec;
            m_physXCapsuleController.ControllerManager.SetOverlapRecoveryModule(true);
            // A zero time step would divide by zero, so in that case the previous velocity is
            // kept.
            if (computeVelocity && dt != 0.0F)
            {
                m_velocity = delta / dt;
            }
            InvokeColliderHitHandler();
            return m_collisionFlags;
        }

        internal void InvokeColliderHitHandler()
        {
            // With no subscribers the hits are still cleared, so they do not pile up into the next
            // move.
            if (m_onColliderHit == null)
            {
                m_physXCapsuleController.ClearControllerHits();
                return;
            }
            List<pxCharacterControllerHit> hits = m_physXCapsuleController.GetControllerHits();
            if (hits != null)
            {
                foreach (var c in hits)
                {
                    ksCollider collider = null;
                    // A hit has either a shape or another controller. Both carry this system's
                    // collider in UserData.
                    if (c.Shape != null)
                    {
                        collider = c.Shape.UserData as ksCollider;
                    }
                    else
                    {
                        collider = c.OtherController.UserData as ksCollider;
                    }
                    ksCharacterControllerColliderHit data = new ksCharacterControllerColliderHit(collider, c.Point, c.Normal, c.Direction, c.Length);
                    // One failing handler is caught, so the remaining hits are still reported and
                    // the list is cleared.
                    try
                    {
                        m_onColliderHit(data);
                    }
                    catch (Exception e)
                    {
                        ksExceptionHandler.Handle("Exception caught while calling character controller OnColliderHit handlers.", e);
                    }
                }
            }
            m_physXCapsuleController.ClearControllerHits();
        }

        private void SetPosition(ksVector3 position)
        {
            // The offset is in local space. It is rotated and then scaled by the transform before
            // being added to the position.
            ksVector3 offsetVec = Transform.Rotation * m_offset;
            offsetVec = ksVector3.Scale(offsetVec, Transform.Scale);
            m_physXCapsuleController.Position = position + offsetVec;
        }

        internal void UpdateTransform()
        {
            if (Transform != null)
            {
                // Only position or rotation changes affect the controller position. Scale is
                // handled in ScaleGeometry.
                if (Transform.IsDirty(ksTransform.DirtyFlags.PositionDirtyFlag) ||
                    Transform.IsDirty(ksTransform.DirtyFlags.RotationDirtyFlag))
                    SetPosition(Transform.Position);
            }
        }

        private void Enable()
        {
            Entity.Room.DefaultPhysXScene.AddController(m_physXCapsuleController);
            m_physXCapsuleController.ControllerManager.Controllers.Add(m_physXCapsuleController);
        }

        private void Disable()
        {
            m_physXCapsuleController.ControllerManager.Controllers.Remove(m_physXCapsuleController);
            Entity.Room.DefaultPhysXScene.RemoveController(m_physXCapsuleController);
        }

        /// <summary>
        /// Constructs a clone of this ksCharacterController.
        /// </summary>
        /// <returns></returns>
        protected override ksCollider ConstructClone()
        {
            // The clone shares this controller's manager. Offset is not passed here because Clone
            // sets it afterwards.
            return new ksCharacterController(m_physXCapsuleController.ControllerManager, slopeLimit: SlopeLimit, stepOffset: StepOffset, skinWidth: SkinWidth,
                radius: Radius, height: Height, minMoveDistance: MinMoveDistance)
            {
                EnableOverlapRecovery = EnableOverlapRecovery,
                DetectCollisions = DetectCollisions
            };
        }
    }
}
