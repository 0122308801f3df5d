namespace VALSANO.Reactor.Server
{
    using VALSANO.Reactor.Server.PhysX;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Proxies Unity's Rigidbody. Mass properties are not rebuilt on each change: bodies are queued
    /// in a shared dirty list and rebuilt together by BuildAllMassProperties, or immediately on
    /// read when Physics.AutoSync is set.
    /// </summary>
    [UnityProxy("Rigidbody", false)]
    public abstract class ksBaseRigidBody : ksServerEntityScript
    {
        /// <summary> The internal controller for this rigid body. </summary>
        private pxRigidDynamic m_physXRigidBody;
        /// <summary> The previous actor for this entity before this body was attached. </summary>
        private pxActor m_oldActor;
        /// <summary> Whether the moment of inertia tensor and its rotation is outdated due to underlying property changes. </summary>
        private bool m_inertiaTensorDirty;
        /// <summary> Whether the center of mass is outdated due to underlying property changes. </summary>
        private bool m_centerOfMassDirty;
        /// <summary> Whether this body is currently part of the dirty list. </summary>
        private bool m_inDirtyList;

        /// <summary> Whether this body is part of the kinematic motion list. </summary>
        protected bool m_inKinematicList;

        /// <summary> The collision detection methods </summary>
        public enum CollisionDetectionModes
        {
            /// <summary> Regular rigid body collision detection. </summary>
            DISCRETE,
            /// <summary> Continuous dynamic collision detection. </summary>
            CONTINOUS_DYNAMIC,
            /// <summary> Continuous speculative collision detection. </summary>
            CONTINOUS_SPECULATIVE
        }

        /// <summary> The default mode for rigid bodies. </summary>
        private static ksRigidBodyModes m_defaultMode;

        /// <summary>
        /// Returns the default mode for rigid bodies.
        /// </summary>
        public static ksRigidBodyModes DefaultMode
        {
            get { return m_defaultMode; }
            internal set { m_defaultMode = value; }
        }

        /// <summary> Whether the moment of inertia tensor is automatically recalculated when properties are changed. </summary>
        private bool m_autoCalculateInertiaTensor = true;
        /// <summary> Whether the center of mass is automatically recalculated when properties are changed. </summary>
        private bool m_autoCalculateCenterOfMass = true;
        /// <summary> The center of mass, if not auto-calculated, in local space. </summary>
        private ksVector3 m_centerOfMass = ksVector3.Zero;

        /// <summary> A list of all of the dirty bodies that have changed since the last <see cref="Physics.BuildAll"/> call. </summary>
        private static ksAtomicList<ksBaseRigidBody> m_dirtyBodies = new ksAtomicList<ksBaseRigidBody>();
        /// <summary> A list of all of the bodies that are applying kinematic motion this physics frame. </summary>
        protected static ksAtomicList<ksBaseRigidBody> m_kinematicMotionBodies = new ksAtomicList<ksBaseRigidBody>();

        /// <summary> A pre-allocated buffer of all the rigid bodies with dirty mass properties. </summary>
        private static IntPtr[] m_dirtyPtrs = new IntPtr[1000];
        /// <summary> A pre-allocated buffer of the dirty mass property flags of those rigid bodies. </summary>
        private static byte[] m_dirtyFlags = new byte[1000];

        /// <summary> An internal callback for when this body is detached from its entity. </summary>
        internal event DetachCallback OnDetach;
        /// <summary> An internal detach callback. </summary>
        internal delegate void DetachCallback(ksBaseRigidBody rigidBody);

        /// <summary>
        /// Initializes the rigid body and all of its internal controllers.
        /// </summary>
        public ksBaseRigidBody()
        {
            // Runs before the native body is created, so a disabled physics setup is reported
            // against the concrete script type.
            pxPhysics.CheckEnabled(GetType());
            m_physXRigidBody = new pxRigidDynamic();
        }

        /// <summary>
        /// Invoked when the rigid body is attached to an entity. This method sets the physical representation of the entity to
        /// this rigid body.
        /// </summary>
        public override void Attached()
        {
            // Make sure that the entity is valid.
            if (Entity == null || Entity.IsDestroyed)
                return;

            // If the entity doesn't already have this rigid body as it's PhysXActor, swap them now.
            if (Entity.PhysXActor != m_physXRigidBody)
            {
                // Keeps the replaced actor so Detached can put it back. Skipped when the body is
                // already the actor, so a repeated attach never records the body itself as its own
                // previous actor.
                m_oldActor = Entity.PhysXActor;
                Entity.PhysXActor = m_physXRigidBody;
                // A new actor has no mass properties built for the entity's shapes yet, so both
                // parts are queued.
                MarkMassPropertiesDirty();
            }
        }

        /// <summary>
        /// Invoked when the rigid body is detached from the entity. This method resets the physical representation of the entity to
        /// what it was originally before this rigid body was attached.
        /// </summary>
        public override void Detached()
        {
            // Call the detach callback first.
            if (OnDetach != null)
                OnDetach(this);

            // If there's an entity...
            if (Entity != null)
            {
                // Set its actor to the previous actor if not null.
                if (m_oldActor != null)
                    Entity.PhysXActor = m_oldActor;
                // If its previous actor was null, determine if it has a shape collider.
                else
                {
                    // If it does, make it a static body...
                    if (Scripts.Get<ksShapeCollider>() != null)
                        Entity.PhysXActor = new pxRigidStatic();
                    // If it doesn't, set its actor to null.
                    else
                        Entity.PhysXActor = null;
                }
            }

            // Clear the old actor.
            m_oldActor = null;
        }

        /// <summary>
        /// The PhysX rigid body containing the actual rigid body implementation.
        /// </summary>
        public pxRigidDynamic PhysXRigidBody
        {
            get { return m_physXRigidBody; }
        }

        /// <summary>
        /// Returns or sets the mass of this rigid body in kilograms.
        /// </summary>
        [ksCloneable]
        public float Mass
        {
            get { return m_physXRigidBody.Mass; }
            set
            {
                // The equality check avoids re-queueing the body when the same mass is assigned
                // again.
                if (m_physXRigidBody.Mass != value)
                {
                    m_physXRigidBody.Mass = value;
                    // Only the inertia tensor depends on mass; the center of mass stays valid, so
                    // it is not marked.
                    MarkMassPropertiesDirty(true, false);
                }
            }
        }

        /// <summary>
        /// Returns or sets the linear drag of the rigid body. This simulates linear friction on all motion due to factors such
        /// as wind. Setting the value to 0 disables all such drag.
        /// </summary>
        [ksCloneable]
        public float Drag
        {
            get { return m_physXRigidBody.LinearDamping; }
            set { m_physXRigidBody.LinearDamping = value; }
        }

        /// <summary>
        /// Returns or sets the angular drag of the rigid body. This simulates angular friction on all rotation due to factors such
        /// as wind. Setting the value to 0 disables all such drag.
        /// </summary>
        [ksCloneable]
        public float AngularDrag
        {
            get { return m_physXRigidBody.AngularDamping; }
            set { m_physXRigidBody.AngularDamping = value; }
        }

        /// <summary>
        /// Applies the given <paramref name="force"/> at the given <paramref name="position"/> in world space.
        /// </summary>
        /// <param name="force"> The force to apply to this rigid body. </param>
        /// <param name="position"> The position to apply the force relative to the center of mass. </param>
        /// <param name="mode"> The force mode to use. </param>
        public void AddForceAtPosition(ksVector3 force, ksVector3 position, ksForceMode mode = ksForceMode.FORCE)
        {
            // Don't apply force if the body doesn't exist yet or the force is only zeroes!
            if (force == ksVector3.Zero || Entity == null || Entity.IsDestroyed)
                return;

            // Handle unit force modes correctly.
            if (mode == ksForceMode.MASS_IMPULSE)
            {
                // The mass-scaled modes are converted to the plain modes with the force multiplied
                // by mass. For example, a MASS_IMPULSE of 2 on a 5 kg body becomes an IMPULSE of
                // 10.
                mode = ksForceMode.IMPULSE;
                force *= Mass;
            }
            else if (mode == ksForceMode.MASS_FORCE)
            {
                mode = ksForceMode.FORCE;
                // The conversion reads Mass, so it must happen before the force is passed on; the
                // native call only receives the plain modes.
                force *= Mass;
            }

            // If in auto-sync mode, re-calculate mass properties.
            if (mode == ksForceMode.IMPULSE && Physics.AutoSync)
                BuildMassProperties();

            // Apply the force at the position.
            PhysXRigidBody.AddForceAtPosition(force, position, mode, true);
        }

        /// <summary>
        /// Applies an explosion force to all colliders within a <paramref name="radius"/> around that
        /// <paramref name="origin"/>. This requires an explosion <paramref name="force"/> to be provided, as well as how the
        /// force should <paramref name="falloff"/> over distance. The mode determines how forces should be applied. This method
        /// accepts an optional <paramref name="colliders"/> list. If none is provided, this method will gather all
        /// non-trigger non-disabled colliders in the world to check and apply the force to.
        /// </summary>
        /// <param name="origin"> The origin of the explosion. </param>
        /// <param name="radius"> The radius of the explosion. </param>
        /// <param name="force"> The peak force of the explosion. </param>
        /// <param name="falloff"> The falloff over distance. </param>
        /// <param name="upwardsModifier"> The upwards modifier for lifting off the ground. </param>
        /// <param name="mode"> The mode of force application. </param>
        /// <param name="colliders"> An optional list of colliders to include. If null, all colliders are included. </param>
        public void AddExplosiveForce(ksVector3 origin, float radius, float force, ksMath.Interpolation falloff = ksMath.Interpolation.LINEAR,
            float upwardsModifier = 0f, ksForceMode mode = ksForceMode.IMPULSE, List<ksCollider> colliders = null)
        {
            // Sanity check.
            if (radius < 0f)
                return;

            // If the list is null, attempt to gather all non-trigger non-disabled colliders in the scene.
            if (colliders == null)
            {
                // Built fresh on each call, so the caller's list is never modified. Triggers and
                // disabled colliders are excluded only from this gathered list, not from a list
                // the caller passes in.
                colliders = new List<ksCollider>();
                foreach (var collider in Scripts.GetAll<ksCollider>())
                {
                    if (collider.IsEnabled && !collider.IsTrigger)
                        colliders.Add(collider);
                }
            }

            // Gather the squared radius and closest point.
            var sqRadius = radius > 0f ? radius * radius : float.MaxValue;
            // A radius of zero is treated as unlimited range, so the search starts from
            // float.MaxValue and any collider can be picked.
            var closestPoint = ksVector3.Zero;

            // For all of the colliders...
            foreach (var collider in colliders)
            {
                // Get distance from closest point to the colliders and see if it's outside the radius.
                var point = Physics.GetClosestPoint(origin, collider);
                // Squared distances are compared so no square root is taken per collider.
                var sqDistance = (origin - point).MagnitudeSquared();

                // If the distance is shorter than the previous closest point...
                if (sqDistance < sqRadius)
                {
                    // Set the new squared radius and new closest point.
                    sqRadius = sqDistance;
                    // Keeps only the nearest collider's point; sqRadius shrinks with each hit, so
                    // later colliders must be strictly closer to replace it.
                    closestPoint = point;

                    // If the squared radius is exactly zero, we're close enough!
                    if (sqDistance == 0f)
                        break;
                }
            }

            // If the closest point is still outside the radius, we're done.
            if (sqRadius >= (radius > 0f ? radius * radius : float.MaxValue))
                return;

            // Calculate the force to apply based on the falloff over distance.
            var forceToApply = radius > 0f ? ksMath.Interpolate(force, 0f, ksMath.Sqrt(sqRadius) / radius, falloff) : force;

            // Calculate the fake origin based on the upwards modifier.
            origin.Y -= upwardsModifier;

            // Calculate the direction from the origin to the closest point on the collider, or its center if the distance is zero.
            var direction = ((sqRadius == 0f ? WorldCenterOfMass : closestPoint) - origin).Normalized();

            // Apply the calculated force.
            AddForceAtPosition(forceToApply * direction, closestPoint, mode);
        }

        /// <summary>
        /// Clears the active linear forces acting upon this rigid body.
        /// <para/>
        /// NOTE: This method is only effective during <see cref="ksDeviceState.FIXED_UPDATE"/> device state.
        /// </summary>
        public void ClearForce()
        {
            // Only the active force mode is cleared; accumulated impulses are not.
            m_physXRigidBody.ClearForce(pxForceMode.FORCE);
        }

        /// <summary>
        /// Clears the active angular forces acting upon this rigid body.
        /// <para/>
        /// NOTE: This method is only effective during <see cref="ksDeviceState.FIXED_UPDATE"/> device state.
        /// </summary>
        public void ClearTorque()
        {
            m_physXRigidBody.ClearTorque(pxForceMode.FORCE);
        }

        /// <summary>
        /// Returns or sets whether or not the rigid body is kinematic. Kinematic rigid bodies are not affected by forces and are
        /// instead controlled manually through transform or setting <see cref="ksBaseTransform.Position"/> directly.
        /// </summary>
        [ksCloneable]
        public bool IsKinematic
        {
            get
            {
                return m_physXRigidBody.GetRigidBodyFlag(pxRigidBodyFlags.KINEMATIC);
            }
            set
            {
                m_physXRigidBody.SetRigidBodyFlag(pxRigidBodyFlags.KINEMATIC, value);
            }
        }

        /// <summary>
        /// Returns or sets whether or not the rigid body should have gravity applied.
        /// </summary>
        [ksCloneable]
        public bool UseGravity
        {
            get
            {
                return !m_physXRigidBody.GetActorFlag(pxActorFlags.DISABLE_GRAVITY);
            }
            set
            {
                m_physXRigidBody.SetActorFlag(pxActorFlags.DISABLE_GRAVITY, !value);
            }
        }

        /// <summary>
        /// Returns or sets the collision detection mode for this rigid body. Slower detection modes are more accurate but are
        /// more intensive to calculate, which is useful for high speed or small objects.
        /// </summary>
        [ksCloneable]
        public CollisionDetectionModes CollisionDetectionMode
        {
            get
            {
                if (m_physXRigidBody.GetRigidBodyFlag(pxRigidBodyFlags.ENABLE_SPECULATIVE_CCD))
                    return CollisionDetectionModes.CONTINOUS_SPECULATIVE;
                if (m_physXRigidBody.GetRigidBodyFlag(pxRigidBodyFlags.ENABLE_CCD))
                    return CollisionDetectionModes.CONTINOUS_DYNAMIC;
                return CollisionDetectionModes.DISCRETE;
            }
            set
            {
                // DISCRETE turns both CCD flags off so no continuous mode is left set.
                if (value == CollisionDetectionModes.DISCRETE)
                {
                    m_physXRigidBody.SetRigidBodyFlag(pxRigidBodyFlags.ENABLE_CCD, false);
                    m_physXRigidBody.SetRigidBodyFlag(pxRigidBodyFlags.ENABLE_SPECULATIVE_CCD, false);
                }
                else if (IsKinematic || value == CollisionDetectionModes.CONTINOUS_SPECULATIVE)
                {
                    m_physXRigidBody.SetRigidBodyFlag(pxRigidBodyFlags.ENABLE_CCD, false);
                    m_physXRigidBody.SetRigidBodyFlag(pxRigidBodyFlags.ENABLE_SPECULATIVE_CCD, true);
                }
                else
                {
                    // Speculative CCD is cleared first so only one CCD flag is ever set. The
                    // getter checks speculative first, so a stale speculative flag would otherwise
                    // hide the dynamic mode.
                    m_physXRigidBody.SetRigidBodyFlag(pxRigidBodyFlags.ENABLE_SPECULATIVE_CCD, false);
                    m_physXRigidBody.SetRigidBodyFlag(pxRigidBodyFlags.ENABLE_CCD, true);
                }
            }
        }

        /// <summary>
        /// Returns or sets which rigid body constraints are turned on. Constraints allow movement along axes or rotation around
        /// axes to be allowed or denied to all forces or even collisions.
        /// </summary>
        [ksCloneable]
        public ksRigidBodyConstraints Constraints
        {
            get
            {
                // Maps each engine lock flag one-to-one onto a freeze constraint; any other bits
                // are ignored in both directions.
                var rigidBodyFlags = PhysXRigidBody.LockFlags;
                ksRigidBodyConstraints constraints = 0;
                if ((rigidBodyFlags & pxLockFlags.LOCK_LINEAR_X) != 0) constraints |= ksRigidBodyConstraints.FREEZE_POSITION_X;
                if ((rigidBodyFlags & pxLockFlags.LOCK_LINEAR_Y) != 0) constraints |= ksRigidBodyConstraints.FREEZE_POSITION_Y;
                if ((rigidBodyFlags & pxLockFlags.LOCK_LINEAR_Z) != 0) constraints |= ksRigidBodyConstraints.FREEZE_POSITION_Z;
                if ((rigidBodyFlags & pxLockFlags.LOCK_ANGULAR_X) != 0) constraints |= ksRigidBodyConstraints.FREEZE_ROTATION_X;
                if ((rigidBodyFlags & pxLockFlags.LOCK_ANGULAR_Y) != 0) constraints |= ksRigidBodyConstraints.FREEZE_ROTATION_Y;
                if ((rigidBodyFlags & pxLockFlags.LOCK_ANGULAR_Z) != 0) constraints |= ksRigidBodyConstraints.FREEZE_ROTATION_Z;
                return constraints;
            }
            set
            {
                pxLockFlags rigidBodyFlags = 0;
                if ((value & ksRigidBodyConstraints.FREEZE_POSITION_X) != 0) rigidBodyFlags |= pxLockFlags.LOCK_LINEAR_X;
                if ((value & ksRigidBodyConstraints.FREEZE_POSITION_Y) != 0) rigidBodyFlags |= pxLockFlags.LOCK_LINEAR_Y;
                if ((value & ksRigidBodyConstraints.FREEZE_POSITION_Z) != 0) rigidBodyFlags |= pxLockFlags.LOCK_LINEAR_Z;
                if ((value & ksRigidBodyConstraints.FREEZE_ROTATION_X) != 0) rigidBodyFlags |= pxLockFlags.LOCK_ANGULAR_X;
                if ((value & ksRigidBodyConstraints.FREEZE_ROTATION_Y) != 0) rigidBodyFlags |= pxLockFlags.LOCK_ANGULAR_Y;
                if ((value & ksRigidBodyConstraints.FREEZE_ROTATION_Z) != 0) rigidBodyFlags |= pxLockFlags.LOCK_ANGULAR_Z;
                PhysXRigidBody.LockFlags = rigidBodyFlags;
            }
        }

        /// <summary>
        /// Returns or sets the maximum allowed linear speed in meters per second for this rigid body. May be any value in the
        /// range of [0 to float.MaxValue).
        /// </summary>
        [ksCloneable]
        public float MaxLinearSpeed
        {
            get { return m_physXRigidBody.MaxLinearVelocity; }
            set
            {
                // Out-of-range values are rejected with a warning and the previous value is kept;
                // no exception is thrown.
                if (value >= 0f && value < float.MaxValue)
                    m_physXRigidBody.MaxLinearVelocity = value;
                else
                    ksLog.Warning(this, "MaxLinearSpeed must be in the range [0, float.MaxValue)");
            }
        }

        /// <summary>
        /// Returns or sets the maximum allowed angular speed in degrees per second for this rigid body. May be any value in the
        /// range of [0 to float.MaxValue).
        /// </summary>
        [ksCloneable]
        public float MaxAngularSpeed
        {
            // The engine stores radians per second and this property exposes degrees per second,
            // using 180/π (about 57.29578) each way. For example, 90 deg/s is stored as about
            // 1.5708.
            get { return m_physXRigidBody.MaxAngularVelocity * 57.29578f; }
            set
            {
                if (value >= 0f && value < float.MaxValue)
                    m_physXRigidBody.MaxAngularVelocity = value * 0.017453292f;
                else
                    ksLog.Warning(this, "MaxAngularSpeed must be in the range [0, float.MaxValue)");
            }
        }

        /// <summary>
        /// Returns or sets the maximum overlapping depth penetration speed that can occur when resolution overlaps in meters per
        /// second. This can also be used as maximum allowed per-second corrective speed due to joint errors or projected
        /// positions. May be any value in the range of (0 to float.MaxValue).
        /// <para/>
        /// NOTE: This only influences positional overlap resolution. Penetration overlap in velocity may still explode.
        /// </summary>
        [ksCloneable]
        public float MaxDepenetrationSpeed
        {
            get { return m_physXRigidBody.MaxDepenetrationVelocity; }
            set
            {
                // Zero is excluded here, unlike the other limits, so the range is open at both
                // ends.
                if (value > 0f && value < float.MaxValue)
                    m_physXRigidBody.MaxDepenetrationVelocity = value;
                else
                    ksLog.Warning(this, "MaxDepenetrationSpeed must be in the range (0, float.MaxValue)");
            }
        }

        /// <summary>
        /// Returns or sets the tolerance threshold for when this rigid body should be put to sleep in kilograms * squared meters
        /// per second. The higher the threshold, the easier it is to put a rigid body to sleep. Kinetic energy values less than
        /// this threshold will be put to sleep. May be any value in the range of [0 to float.MaxValue).
        /// </summary>
        [ksCloneable]
        public float SleepThreshold
        {
            get { return m_physXRigidBody.SleepThreshold; }
            set
            {
                if (value >= 0f && value < float.MaxValue)
                    m_physXRigidBody.SleepThreshold = value;
                else
                    ksLog.Warning(this, "SleepThreshold must be in the range [0, float.MaxValue)");
            }
        }

        /// <summary>
        /// Returns or sets the count of position iterations this rigid body should take when solving joints and contacts.
        /// Increasing this value will make simulations more accurate but come a performance cost. May be any value in the
        /// range [1, 255].
        /// </summary>
        [ksCloneable]
        public uint SolverIterations
        {
            get
            {
                uint posIterations = 0;
                uint velIterations = 0;
                m_physXRigidBody.GetSolverIterationCounts(ref posIterations, ref velIterations);
                return posIterations;
            }
            set
            {
                if (value >= 1 && value <= 255)
                {
                    // Reads both counts first so the velocity count is written back unchanged.
                    uint posIterations = 0;
                    uint velIterations = 0;
                    m_physXRigidBody.GetSolverIterationCounts(ref posIterations, ref velIterations);
                    posIterations = value;
                    m_physXRigidBody.SetSolverIteractionCounts(posIterations, velIterations);
                }
                else
                    ksLog.Warning(this, "SolverIterations must be in the range [1, 255].");
            }
        }

        /// <summary>
        /// Returns or sets the count of velocity iterations this rigid body should take when solving joints and contacts.
        /// Increasing this value will make simulations accurate but come a performance cost. May be any value in the
        /// range [0, 255].
        /// </summary>
        [ksCloneable]
        public uint SolverVelocityIterations
        {
            get
            {
                uint posIterations = 0;
                uint velIterations = 0;
                m_physXRigidBody.GetSolverIterationCounts(ref posIterations, ref velIterations);
                return velIterations;
            }
            set
            {
                // A uint is never negative, so only the upper bound of 255 is actually enforced.
                if (value >= 0 && value <= 255)
                {
                    uint posIterations = 0;
                    uint velIterations = 0;
                    m_physXRigidBody.GetSolverIterationCounts(ref posIterations, ref velIterations);
                    velIterations = value;
                    m_physXRigidBody.SetSolverIteractionCounts(posIterations, velIterations);
                }
                else
                    ksLog.Warning(this, "SolverVelocityIterations must be in the range [0, 255].");
            }
        }

        /// <summary>
        /// Returns whether the rigid body is sleeping or not. Rigid bodies will only be put to sleep if their kinetic energy is
        /// below a certain at the end of a physics simulation step. This is done as an optimization as sleeping rigid bodies are
        /// not simulated.
        /// </summary>
        public bool IsSleeping
        {
            get { return m_physXRigidBody.IsSleeping; }
        }

        /// <summary>
        /// Forces the rigid body to sleep, which will take effect after the end of the next physics step.
        /// </summary>
        public void Sleep()
        {
            m_physXRigidBody.PutToSleep();
        }

        /// <summary>
        /// Forces the rigid body to wake up, which will take effect at the start of the next physics step.
        /// </summary>
        public void WakeUp()
        {
            m_physXRigidBody.WakeUp();
        }

        /// <summary>
        /// Returns or sets whether the moment of inertia tensor is automatically recalculated when physical properties are
        /// changed. If disabled, it is no longer calculated until re-enabling.
        /// </summary>
        public bool AutoCalculateInertiaTensor
        {
            get
            {
                return m_autoCalculateInertiaTensor;
            }
            set
            {
                // Turning auto-calculation off clears any pending dirty flag, so a queued rebuild
                // will not overwrite manually set values.
                if (m_autoCalculateInertiaTensor != value)
                {
                    // Set the field, recalculate the moment of inertia tensor if re-enabled.
                    m_autoCalculateInertiaTensor = value;
                    if (value)
                        MarkMassPropertiesDirty(true, false);
                    else
                        m_inertiaTensorDirty = false;
                }
            }
        }

        /// <summary>
        /// Returns or sets the diagonal inertia tensor in local space inside the rigid body.
        /// </summary>
        public ksVector3 InertiaTensor
        {
            get
            {
                // Ensure recalculation of mass properties before returning.
                if (m_inertiaTensorDirty && Physics.AutoSync)
                    BuildMassProperties();

                // Without AutoSync, this can return the value from before a queued change until
                // the next batch build.
                return PhysXRigidBody.MassSpaceInertiaTensor;
            }
            set
            {
                // Writing a value directly counts as fresh data, so the pending recalculation is
                // cancelled.
                PhysXRigidBody.MassSpaceInertiaTensor = value;
                m_inertiaTensorDirty = false;
            }
        }

        /// <summary>
        /// Returns or sets the rotation of the moment of inertia tensor. This is how the diagonal
        /// <see cref="InertiaTensor"/> is constructed, and can be loosely treated as a skew factor.
        /// </summary>
        public ksQuaternion InertiaTensorRotation
        {
            get
            {
                // Ensure recalculation of mass properties before returning.
                if (m_inertiaTensorDirty && Physics.AutoSync)
                    BuildMassProperties();

                // Get the pose and get the rotational part.
                ksVector3 pos = ksVector3.Zero;
                ksQuaternion rot = ksQuaternion.Identity;
                PhysXRigidBody.GetCenterOfMassLocalPose(ref pos, ref rot);
                return rot;
            }
            set
            {
                // Get the pose and set the rotational part.
                ksVector3 pos = ksVector3.Zero;
                ksQuaternion rot = ksQuaternion.Identity;
                PhysXRigidBody.GetCenterOfMassLocalPose(ref pos, ref rot);
                // Keeps the current center-of-mass position and replaces only the rotation.
                PhysXRigidBody.SetCenterOfMassLocalPose(pos, value);
                m_inertiaTensorDirty = false;
            }
        }

        /// <summary>
        /// Returns or sets whether the center of mass is automatically recalculated when physical properties are changed. If
        /// disabled, it is no longer calculated until re-enabling.
        /// </summary>
        public bool AutoCalculateCenterOfMass
        {
            get
            {
                return m_autoCalculateCenterOfMass;
            }
            set
            {
                if (m_autoCalculateCenterOfMass != value)
                {
                    // Set the field, recalculate the center of mass if re-enabled.
                    if (!value)
                    {
                        // Captures the current center of mass (rebuilding it first if AutoSync is
                        // on) before auto-calculation stops, so UpdateScale can re-apply it later.
                        m_centerOfMass = CenterOfMass;
                        m_centerOfMassDirty = false;
                    }
                    m_autoCalculateCenterOfMass = value;
                    if (value)
                        MarkMassPropertiesDirty(false, true);
                }
            }
        }

        /// <summary>
        /// Returns or sets the center of mass in local space.
        /// </summary>
        public ksVector3 CenterOfMass
        {
            get
            {
                // Ensure recalculation of mass properties before returning.
                if (m_centerOfMassDirty && Physics.AutoSync)
                    BuildMassProperties();

                // Get the pose and get the position part.
                ksVector3 pos = ksVector3.Zero;
                ksQuaternion rot = ksQuaternion.Identity;
                PhysXRigidBody.GetCenterOfMassLocalPose(ref pos, ref rot);
                // The engine stores the pose in scaled space, and this divides it back out. For
                // example, a pose X of 2 with scale X of 4 returns 0.5. A zero scale axis yields
                // 0, not infinity.
                m_centerOfMass = ksVector3.Scale(pos, InvScale);
                return m_centerOfMass;
            }
            set
            {
                m_centerOfMass = value;

                // Get the pose and set the position part.
                ksVector3 pos = ksVector3.Zero;
                ksQuaternion rot = ksQuaternion.Identity;
                PhysXRigidBody.GetCenterOfMassLocalPose(ref pos, ref rot);
                // Stored unscaled in m_centerOfMass and passed to the engine multiplied by scale,
                // which is the inverse of the getter.
                PhysXRigidBody.SetCenterOfMassLocalPose(ksVector3.Scale(value, Transform.Scale), rot);
                m_centerOfMassDirty = false;
            }
        }

        /// <summary>
        /// Returns or sets the center of mass of this rigid body in world space.
        /// </summary>
        public ksVector3 WorldCenterOfMass
        {
            // Without a live entity there is no transform, so the local value is returned as if it
            // were in world space.
            get { return Entity != null && !Entity.IsDestroyed ? Transform.ToWorld(CenterOfMass) : CenterOfMass; }
            set
            {
                if (Entity != null && !Entity.IsDestroyed)
                    CenterOfMass = Transform.ToLocal(value);
                else
                    CenterOfMass = value;
            }
        }

        /// <summary>
        /// Whether the current inertia tensor is dirty.
        /// </summary>
        public bool InertiaTensorDirty
        {
            get { return m_inertiaTensorDirty; }
        }

        /// <summary>
        /// Whether the current center of mass is dirty.
        /// </summary>
        public bool CenterOfMassDirty
        {
            get { return m_centerOfMassDirty; }
        }

        /// <summary>
        /// Marks whether or not the inertia tensor (<paramref name="dirtyInertiaTensor"/>) is dirty or if the center of mass
        /// (<paramref name="dirtyCenterOfMass"/>) is dirty. Marking the inertia tensor or center of mass as dirty will cause them
        /// to be re-calculated on the next physics synchronization ONLY.
        /// </summary>
        /// <param name="dirtyInertiaTensor"> Whether or not the inertia tensor is dirty. </param>
        /// <param name="dirtyCenterOfMass"> Whether or not the center of mass is dirty. </param>
        public void MarkMassPropertiesDirty(bool dirtyInertiaTensor = true, bool dirtyCenterOfMass = true)
        {
            // Bodies without a live entity are never queued, so marking them dirty does nothing.
            if (Entity != null && !Entity.IsDestroyed)
            {
                // Mark both properties as dirty as needed.
                if (dirtyInertiaTensor && m_autoCalculateInertiaTensor)
                    m_inertiaTensorDirty = true;
                if (dirtyCenterOfMass && m_autoCalculateCenterOfMass)
                    m_centerOfMassDirty = true;

                // If it's not already in the list and something is dirty, add it to the list.
                if (!m_inDirtyList)
                {
                    if (m_inertiaTensorDirty || m_centerOfMassDirty)
                    {
                        m_inDirtyList = true;
                        m_dirtyBodies.Add(this);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the rigid body mass, inertia tensor, inertia rotation, and center of mass if they are dirty. If this method
        /// is called while not in <see cref="ksDeviceState.PREVIOUS"/> or if <see cref="Physics.AutoSync"/> is false, all of
        /// these values will be calculated before the next physics simulation step.
        /// </summary>
        public void BuildMassProperties()
        {
            // If this isn't setup correctly, or if both properties isn't dirty, return.
            if (Entity == null || Entity.IsDestroyed || !m_inertiaTensorDirty && !m_centerOfMassDirty)
                return;

            // Setup the old actor and entity setup.
            if (Entity.PhysXActor != m_physXRigidBody)
            {
                // Makes sure the engine builds the mass properties on this body's actor and the
                // current scale, even if Attached has not run yet.
                m_oldActor = Entity.PhysXActor;
                Entity.PhysXActor = m_physXRigidBody;
            }
            Entity.UpdateScale();

            // Update the mass properties and return.
            m_physXRigidBody.BuildMassProperties(m_inertiaTensorDirty, m_centerOfMassDirty);
            // Clears the flags but not m_inDirtyList; the batch pass will find the body clean and
            // skip it.
            m_inertiaTensorDirty = false;
            m_centerOfMassDirty = false;
        }

        /// <summary>
        /// Creates a completely independent copy of this rigidbody.
        /// </summary>
        public override ksServerEntityScript Clone()
        {
            var clone = (ksBaseRigidBody)base.Clone();
            if (!AutoCalculateInertiaTensor)
            {
                // Construct the clone's moment of inertia tensor state.
                clone.AutoCalculateInertiaTensor = false;
                clone.InertiaTensor = InertiaTensor;
                clone.InertiaTensorRotation = InertiaTensorRotation;
            }
            if (!AutoCalculateCenterOfMass)
            {
                clone.AutoCalculateCenterOfMass = false;
                clone.CenterOfMass = CenterOfMass;
            }
            return clone;
        }

        // Update scale to properly change the center of mass.
        internal void UpdateScale()
        {
            // A manual center of mass is stored unscaled, so it is re-applied to turn it into the
            // new scaled engine pose.
            if (!AutoCalculateCenterOfMass)
                CenterOfMass = m_centerOfMass;
            MarkMassPropertiesDirty();
        }

        internal ksVector3 InvScale
        {
            get
            {
                var s = Transform.Scale;
                // Zero scale axes map to 0 rather than infinity, so a flattened body never
                // produces non-finite positions.
                return new ksVector3(s.X == 0f ? 0f : 1f / s.X, s.Y == 0f ? 0f : 1f / s.Y, s.Z == 0f ? 0f : 1f / s.Z);
            }
        }

        // Builds all mass properties used in pxPhysics.BuildAll().
        internal static void BuildAllMassProperties()
        {
            // Resize the buffers if they are too small.
            if (m_dirtyPtrs.Length < m_dirtyBodies.Count)
            {
                m_dirtyPtrs = new IntPtr[m_dirtyBodies.Count];
                m_dirtyFlags = new byte[m_dirtyBodies.Count];
            }

            // Get all of the dirty bodies and build their mass properties.
            int count = 0;
            m_dirtyBodies.ForEach((body) =>
            {
                // Make sure the entity is valid.
                if (body.Entity != null && !body.Entity.IsDestroyed)
                {
                    // Make sure it's really dirty.
                    if (body.InertiaTensorDirty || body.CenterOfMassDirty)
                    {
                        // Setup the entity.
                        if (body.Entity.PhysXActor != body.PhysXRigidBody)
                        {
                            body.m_oldActor = body.Entity.PhysXActor;
                            body.Entity.PhysXActor = body.PhysXRigidBody;
                        }
                        body.Entity.UpdateScale();

                        // Add the pointer and flags to the buffers.
                        byte flags = (byte)((body.InertiaTensorDirty ? 1 : 0) | (body.CenterOfMassDirty ? 2 : 0));
                        m_dirtyPtrs[count] = body.PhysXRigidBody.Ptr;
                        m_dirtyFlags[count++] = flags;
                    }
                }

                // Reset the flags and return that we're done.
                body.m_inertiaTensorDirty = false;
                body.m_centerOfMassDirty = false;
                body.m_inDirtyList = false;
                return true;
            });

            // Build all of the mass properties at once natively.
            if (count > 0)
                pxRigidBody.BuildAllMassProperties(m_dirtyPtrs, m_dirtyFlags, count);

            // Clear the dirty bodies list.
            m_dirtyBodies.Clear();
        }

        // Applies all of the kinematic motion for kinematic rigid bodies in this physics time step.
        internal static void ApplyAllKinematicMotion()
        {
            // Apply all of the kinetic motion of each body.
            m_kinematicMotionBodies.ForEach((body) =>
            {
                body.ApplyKinematicMotion();
                // The flag is cleared so the body can queue itself again in the next physics step.
                body.m_inKinematicList = false;
                return true;
            });

            // Clear the list.
            m_kinematicMotionBodies.Clear();
        }

        /// <summary>
        /// Applies all of the required kinematic motion for this rigid body in this physics tick.
        /// </summary>
        protected abstract void ApplyKinematicMotion();
    }
}
