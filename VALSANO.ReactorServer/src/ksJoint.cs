using VALSANO.Reactor.Server.PhysX;

namespace VALSANO.Reactor.Server
{
    /// <summary>
    /// A class representing the base for joints in Reactor.
    /// </summary>
    [UnityProxy("Joint", false)]
    public abstract class ksJoint : ksServerEntityScript
    {
        public delegate void JointBreakCallback(ksJoint joint);

        /// <summary>
        /// Called whenever the broken state of the joint changes to broken
        /// </summary>
        public event JointBreakCallback OnBreak;

        protected ksQuaternion m_localAxisRotation = ksQuaternion.Identity;
        protected ksVector3 m_localAnchor = ksVector3.Zero;
        protected float m_localMassScale = 1F;
        protected ksBaseRigidBody m_localBody, m_connectedBody;
        protected ksQuaternion m_connectedAxisRotation = ksQuaternion.Identity;
        protected ksVector3 m_connectedAnchor = ksVector3.Zero;
        protected float m_connectedMassScale = 1F;
        private bool m_autoConfigureConnectedAnchor = true;
        private bool m_enablePreprocessing = true;
        private bool m_enableCollision = false;
        private float m_breakForce = float.PositiveInfinity;
        private float m_breakTorque = float.PositiveInfinity;
        protected pxJoint m_joint;

        public ksJoint()
        {
            pxPhysics.CheckEnabled(GetType());
        }

        public override void Initialize()
        {
            // A joint that is already initialized keeps its local body and PhysX joint.
            if (m_localBody != null)
            {
                return;
            }
            // The joint needs a rigid body on the same entity. Without one, no PhysX joint is
            // created and IsBroken reports true.
            m_localBody = Scripts.Get<ksBaseRigidBody>();
            if (m_localBody != null)
            {
                m_localBody.OnDetach += HandleDetachedRigidBody;
                if (AutoConfigureConnectedAnchor)
                {
                    // The connected anchors are computed before the joint is created, so the joint
                    // starts with the current relative pose.
                    ReconfigureConnectedAchors();
                }
                CreateJoint();
            }
            else
            {
                ksLog.Warning(this, "ksJoints must be attached to entities with a ksRigidBody");
            }
        }
        
        /// <summary>
        /// Creates a joint in the Physics system.
        /// </summary>
        protected abstract void CreateJoint();

        /// <summary>
        /// The PhysX joint is released first, then the detach handlers are unhooked, so neither
        /// body can call back into this joint afterwards.
        /// </summary>
        public override void Detached()
        {
            if (m_joint != null)
            {
                m_joint.Release();
                m_joint = null;
            }
            if (m_localBody != null)
            {
                m_localBody.OnDetach -= HandleDetachedRigidBody;
                m_localBody = null;
            }
            if (m_connectedBody != null)
            {
                m_connectedBody.OnDetach -= HandleDetachedRigidBody;
                m_connectedBody = null;
            }
        }

        /// <summary>
        /// Gets the anchor in world space.
        /// </summary>
        protected ksVector3 WorldAnchor()
        {
            // The anchor is rotated by the body's rotation before it is added to the body's position.
            return m_localBody != null
                ? m_localBody.Transform.Position + m_localAnchor * m_localBody.Transform.Rotation
                : m_localAnchor;
        }

        protected void ReconfigureConnectedAchors()
        {
            if (m_connectedBody != null)
            {
                // The connected frames are expressed relative to the connected body, so the
                // current relative pose is kept when the joint is created.
                m_connectedAxisRotation = m_connectedBody.Transform.Rotation.Inverse() * m_localAxisRotation;
                m_connectedAnchor = (WorldAnchor() - m_connectedBody.Transform.Position) * m_connectedBody.Transform.Rotation.Inverse();
            }
            else
            {
                // With no connected body the anchor and axis are given in world space.
                m_connectedAxisRotation = ksQuaternion.FromVectorDelta(ksVector3.Right, Axis);
                m_connectedAnchor = WorldAnchor();
            }
        }

        /// <summary>
        /// The Rigidbody that the joint is connected to.
        /// </summary>
        public ksBaseRigidBody LocalBody { get { return m_localBody; } }

        /// <summary>
        /// The second Rigidbody that the joint connects to. When null, the joint connects to the world.
        /// </summary>
        [ksEditable]
        public ksBaseRigidBody ConnectedBody
        {
            get { return m_connectedBody; }
            set
            {
                // A detached body would never raise OnDetach to this joint, so it is refused.
                if (value != null && !value.IsAttached)
                {
                    ksLog.Warning(this, "ksJoints cannot be connected to detached ksRigidBodies");
                    return;
                }
                // The handler is removed from the old body before the new body is assigned, so a
                // handler is never left on a body that is no longer connected.
                if (m_connectedBody != null)
                {
                    m_connectedBody.OnDetach -= HandleDetachedRigidBody;
                }
                m_connectedBody = value;
                if (AutoConfigureConnectedAnchor)
                {
                    ReconfigureConnectedAchors();
                }
                if (m_connectedBody != null)
                {
                    m_connectedBody.OnDetach += HandleDetachedRigidBody;
                }
                if (m_joint == null)
                {
                    if (m_localBody != null)
                    {
                        CreateJoint();
                    }
                }
                else
                {
                    // The existing joint is reused. It is pointed at the new actor and its broken
                    // flag is cleared, which rejoins a joint that had broken.
                    m_joint.Actor1 = m_connectedBody != null ? m_connectedBody.PhysXRigidBody : null;
                    m_joint.SetLocalPose(pxJointActorIndex.ACTOR1, m_connectedAnchor, m_connectedAxisRotation);
                    m_joint.SetConstraintFlag(pxConstraintFlags.BROKEN, false);
                }
            }
        }

        /// <summary>
        /// The orientation of the joint relative to the local Rigidbody.
        /// </summary>
        [ksEditable]
        public ksVector3 Axis
        {
            // The axis is stored as the rotation that takes Right onto it, so the stored axis
            // direction can change through normalization.
            get { return ksVector3.Right * m_localAxisRotation; }
            set
            {
                m_localAxisRotation = ksQuaternion.FromVectorDelta(ksVector3.Right, value);
                if (m_joint != null)
                {
                    m_joint.SetLocalPose(pxJointActorIndex.ACTOR0, m_localAnchor, m_localAxisRotation);
                }
            }
        }

        /// <summary>
        /// The position of the anchor relative to the local Rigidbody.
        /// </summary>
        [ksEditable]
        public ksVector3 Anchor
        {
            get { return m_localAnchor; }
            set
            {
                m_localAnchor = value;
                if (m_joint != null)
                {
                    m_joint.SetLocalPose(pxJointActorIndex.ACTOR0, m_localAnchor, m_localAxisRotation);
                }
            }
        }

        /// <summary>
        /// The orientation of the joint relative to the connected Rigidbody, if any.
        /// </summary>
        [ksEditable]
        public ksVector3 ConnectedAxis
        {
            get { return ksVector3.Right * m_connectedAxisRotation; }
            set
            {
                m_connectedAxisRotation = ksQuaternion.FromVectorDelta(ksVector3.Right, value);
                if (m_joint != null)
                {
                    m_joint.SetLocalPose(pxJointActorIndex.ACTOR1, m_connectedAnchor, m_connectedAxisRotation);
                }
            }
        }

        /// <summary>
        /// The position of the anchor relative to the connected Rigidbody, if any.
        /// </summary>
        [ksEditable]
        public ksVector3 ConnectedAnchor
        {
            get { return m_connectedAnchor; }
            set
            {
                m_connectedAnchor = value;
                if (m_joint != null)
                {
                    m_joint.SetLocalPose(pxJointActorIndex.ACTOR1, m_connectedAnchor, m_connectedAxisRotation);
                }
            }
        }

        /// <summary>
        /// ksJoint will attempt to select Anchor and ConnectedAnchor automatically when ConnectedBody is changed.
        /// If set to true, it will disable the need to write to ConnectedAnchor directly due to ConnectedBody.
        /// </summary>
        [ksEditable]
        public bool AutoConfigureConnectedAnchor
        {
            get { return m_autoConfigureConnectedAnchor; }
            set { m_autoConfigureConnectedAnchor = value; }
        }

        /// <summary>
        /// The force that needs to be exceeded for the joint to break.
        /// </summary>
        [ksEditable]
        public float BreakForce
        {
            get { return m_breakForce; }
            set
            {
                if (value != m_breakForce)
                {
                    m_breakForce = value;
                    if (m_joint != null)
                    {
                        m_joint.SetBreakForce(m_breakForce, m_breakTorque);
                    }
                }
            }
        }

        /// <summary>
        /// The torque that needs to be exceeded for the joint to break.
        /// </summary>
        [ksEditable]
        public float BreakTorque
        {
            get { return m_breakTorque; }
            set
            {
                if (value != m_breakTorque)
                {
                    m_breakTorque = value;
                    if (m_joint != null)
                    {
                        m_joint.SetBreakForce(m_breakForce, m_breakTorque);
                    }
                }
            }
        }

        /// <summary>
        /// Toggle collisions between connected bodies.
        /// Collisions between two rigidbodies, connected by a joint are usually disabled.
        /// </summary>
        [ksEditable]
        public bool EnableCollision
        {
            get { return m_enableCollision; }
            set
            {
                m_enableCollision = value;
                if (m_joint != null)
                {
                    m_joint.SetConstraintFlag(pxConstraintFlags.COLLISION_ENABLED, m_enableCollision);
                }
            }
        }

        /// <summary>
        /// Toggle preprocessing for stability.
        /// </summary>
        [ksEditable]
        public bool EnablePreprocessing
        {
            get { return m_enablePreprocessing; }
            set
            {
                m_enablePreprocessing = value;
                if (m_joint != null)
                {
                    m_joint.SetConstraintFlag(pxConstraintFlags.DISABLE_PREPROCESSING, !m_enablePreprocessing);
                }
            }
        }
        
        /// <summary>
        /// Scale to apply to this body's mass while simulating this joint.
        /// </summary>
        [ksEditable]
        public float MassScale
        {
            get { return m_localMassScale; }
            set
            {
                // Zero or negative values are refused because the joint stores their reciprocal.
                if (value > 0F)
                {
                    m_localMassScale = value;
                    if (m_joint != null)
                    {
                        m_joint.InvMassScale0 = 1F / m_localMassScale;
                    }
                }
                else
                {
                    ksLog.Warning(this, "Mass scale must be a value greater than 0");
                }
            }
        }

        /// <summary>
        /// Scale to apply to the conntected body's mass while simulating this joint.
        /// </summary>
        [ksEditable]
        public float ConnectedMassScale
        {
            get { return m_connectedMassScale; }
            set
            {
                if (value > 0F)
                {
                    m_connectedMassScale = value;
                    if (m_joint != null)
                    {
                        m_joint.InvMassScale1 = 1F / m_connectedMassScale;
                    }
                }
                else
                {
                    ksLog.Warning(this, "Connected mass scale must be a value greater than 0");
                }
            }
        }

        /// <summary>
        /// The force currently being applied to the joint by the solver, if any.
        /// </summary>
        public ksVector3 CurrentForce
        {
            get
            {
                if (m_joint != null)
                {
                    ksVector3 force, torque;
                    m_joint.GetForce(out force, out torque);
                    return force;
                }
                return ksVector3.Zero;
            }
        }

        /// <summary>
        /// The torque currently being applied to the joint by the solver, if any.
        /// </summary>
        public ksVector3 CurrentTorque
        {
            get
            {
                if (m_joint != null)
                {
                    ksVector3 force, torque;
                    m_joint.GetForce(out force, out torque);
                    return torque;
                }
                return ksVector3.Zero;
            }
        }

        /// <summary>
        /// Whether or not the joint is broken. A joint without a physics joint is considered broken.
        /// </summary>
        public bool IsBroken
        {
            get
            {
                // A missing PhysX joint counts as broken, as happens after a body detaches.
                return m_joint == null || (m_joint.ConstraintFlags & pxConstraintFlags.BROKEN) == pxConstraintFlags.BROKEN;
            }
            set
            {
                if (m_joint != null)
                {
                    m_joint.SetConstraintFlag(pxConstraintFlags.BROKEN, value);
                }
                else
                {
                    ksLog.Warning(this, "Cannot change the broken status of a joint which is missing local or connected rigidbodies.");
                }
            }
        }

        /// <summary>
        /// called internally to invoke the OnBreak event for this joint.
        /// </summary>
        internal void Break()
        {
            if (OnBreak != null)
            {
                OnBreak(this);
            }
        }

        private void HandleDetachedRigidBody(ksBaseRigidBody rigidBody)
        {
            if (rigidBody == null)
            {
                return;
            }
            // OnBreak fires only on the change to broken, not again for a joint that is already
            // broken.
            if (!IsBroken)
            {
                Break();
            }
            // Only the body that detached is dropped. The other body keeps its handler until
            // Detached runs or the connected body is replaced.
            if (rigidBody == m_connectedBody)
            {
                m_connectedBody.OnDetach -= HandleDetachedRigidBody;
                m_connectedBody = null;
            }
            else if (rigidBody == m_localBody)
            {
                m_localBody.OnDetach -= HandleDetachedRigidBody;
                m_localBody = null;
            }
            // Without both actors the joint cannot simulate, so it is released. A new one is built
            // on the next ConnectedBody set if a local body remains.
            if (m_joint != null)
            {
                m_joint.Release();
                m_joint = null;
            }
        }
    }
}
