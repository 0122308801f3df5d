/*
 * Base class for a client-side replicated entity: it holds the entity's identity, its transform
 * views, physics handles, synced properties and RPC handlers, and links it to a room and an
 * optional player controller. Initialize(entityId, assetId, transform, room) fills in identity and
 * room, prepares the sync object and controller, picks a predictor and then attaches scripts,
 * while CleanUp drops those references again. Transform reads go through the controller when
 * UseControllerTransform is set and a controller is attached, and through the entity's own
 * transform otherwise. The 2D views are cached wrappers over the matching 3D transform. Server
 * RPCs arrive through ExecuteRPC, which runs registered handlers before the subclass's InvokeRPC.
 */
using System;
using System.Reflection;

namespace VALSANO.Reactor.Client
{
    public abstract class ksBaseEntity : ksIEntity
    {
        #region Nested Types
        public delegate void ControllerChangeHandler(ksPlayerController oldController, ksPlayerController newController);
        public delegate void DestroyHandler(bool isSyncGroupRemoval);
        public delegate void RPCHandler(ksMultiType[] arguments);
        #endregion

        #region Events
        /// <summary>
        /// Forwards to PropertySync, so reading this creates the property sync if none exists yet.
        /// </summary>
        public ksEventMap<ksDelegates.PropertyChangeHandler> OnPropertyChange { get { return PropertySync.OnPropertyChange; } }
        /// <summary>
        /// Handlers are keyed by RPC id, and ExecuteRPC looks up the handler list for the incoming
        /// id.
        /// </summary>
        public ksEventMap<ksBaseEntity.RPCHandler> OnRPC { get { return m_rpcEventMap; } }
        /// <summary>
        /// Raised from the PlayerController setter with the old and new controllers, but never once
        /// the entity is destroyed.
        /// </summary>
        public event ControllerChangeHandler OnControllerChange;
        /// <summary>
        /// Raised through InvokeDestroy, which catches and reports handler exceptions.
        /// </summary>
        public event DestroyHandler OnDestroy;
        #endregion

        #region Properties
        public uint Id { get { return m_id; } }
        public string Type { get { return m_type; } protected set { m_type = value; } }
        public uint AssetId { get { return m_assetId; } }
        [Obsolete("Use Transform.Position instead.")]
        public ksVector3 Position { get { return Transform.Position; } }
        [Obsolete("Use Transform.Rotation instead.")]
        public ksQuaternion Rotation { get { return Transform.Rotation; } }
        [Obsolete("Use Transform.Scale instead.")]
        public ksVector3 Scale { get { return Transform.Scale; } }
        /// <summary>
        /// When true and a controller is attached, Transform and Transform2D read from the
        /// controller instead of the entity's own transform.
        /// </summary>
        internal bool UseControllerTransform { get { return m_useControllerTransform; } set { m_useControllerTransform = value; } }
        internal int Index { get { return m_index; } set { m_index = value; } }

        public ksIReadOnlyTransform Transform
        {
            get { return m_useControllerTransform && m_playerController != null ? m_playerController.Transform : m_transform; }
            internal set
            {
                // Reassigning the same transform does nothing, so the cached views and the update
                // hooks are left alone.
                if (m_transform != value)
                {
                    m_transform = value;
                    // The cached 2D view wraps the old transform, so it is dropped and rebuilt on
                    // the next read.
                    m_transform2D = null;
                    // Without a sync object the server 2D view also wraps the entity's own
                    // transform, so it is stale too. With a sync object it wraps the server state
                    // and stays valid.
                    if (m_syncObject == null)
                    {
                        m_serverTransform2D = null;
                    }

                    // Otherwise Transform would keep returning the controller's transform and hide
                    // the one just assigned.
                    if (m_useControllerTransform && m_playerController != null)
                    {
                        // Stop using the controller transform.
                        m_useControllerTransform = false;
                    }

                    // These virtual hooks are empty in this class. All three are called so derived
                    // entities can react to the new transform.
                    UpdatePosition();
                    UpdateRotation();
                    UpdateScale();
                }
            }
        }

        public ksIReadOnlyTransform2D Transform2D
        {
            get
            {
                if (m_useControllerTransform && m_playerController != null)
                {
                    return m_playerController.Transform2D;
                }

                // The 2D view is created once and cached. It is cleared in CleanUp and whenever a
                // new transform is assigned.
                if (m_transform2D == null && m_transform != null)
                {
                    m_transform2D = new ksReadOnlyTransform2D(m_transform);
                }

                return m_transform2D;
            }
        }

        /// <summary>
        /// With a sync object this is its server state. Without one, the entity's own transform
        /// serves as both the local and the server transform.
        /// </summary>
        public ksIReadOnlyTransform ServerTransform { get { return m_syncObject != null ? m_syncObject.ServerState : m_transform; } }

        public ksIReadOnlyTransform2D ServerTransform2D
        {
            get
            {
                // Cached on first read. When there is no sync object, this wraps the entity's own
                // transform.
                if (m_serverTransform2D == null)
                {
                    // If there is neither a sync object nor a transform, this yields null and
                    // leaves the cache empty, so a later read tries again.
                    m_serverTransform2D = m_syncObject != null ? new ksReadOnlyTransform2D(m_syncObject.ServerState) : (m_transform != null ? new ksReadOnlyTransform2D(m_transform) : null);
                }

                return m_serverTransform2D;
            }
        }
        [Obsolete("Use ServerTransform.Position instead.")]
        public virtual ksVector3 ServerPosition { get { return ServerTransform.Position; } }
        [Obsolete("Use ServerTransform.Rotation instead.")]
        public virtual ksQuaternion ServerRotation { get { return ServerTransform.Rotation; } }
        [Obsolete("Use ServerTransform.Scale instead.")]
        public virtual ksVector3 ServerScale { get { return ServerTransform.Scale; } }
        [Obsolete("Calculate or sync velocity as a property if you need it.")]
        public ksVector3 Velocity { get { return ksVector3.Zero; } }
        [Obsolete("Calculate or sync angular velocity as a property if you need it.")]
        public ksVector3 AngularVelocity { get { return ksVector3.Zero; } }

        // 2d access
        [Obsolete("Use Transform2D.Position instead.")]
        public ksVector2 Position2D { get { return Transform2D.Position; } }
        [Obsolete("Use Transform2D.Rotation instead.")]
        public float Rotation2D { get { return Transform2D.Rotation; } }
        [Obsolete("Use Transform2D.RotationRadians instead.")]
        public float RotationRadians2D { get { return Transform2D.RotationRadians; } }
        [Obsolete("Use Transform2D.Scale instead.")]
        public ksVector2 Scale2D { get { return Transform2D.Scale; } }
        [Obsolete("Calculate or sync 2D velocity as a property if you need it.")]
        public ksVector2 Velocity2D { get { return ksVector2.Zero; } }
        [Obsolete("Calculate or sync 2D angular velocity as a property if you need it.")]
        public float AngularVelocity2D { get { return 0; } }
		
		[Obsolete("Use ServerTransform2D.Position instead.")]
        public ksVector2 ServerPosition2D { get { return ServerTransform2D.Position; } }
        [Obsolete("Use ServerTransform2D.Rotation instead.")]
        public float ServerRotation2D { get { return ServerTransform2D.Rotation; } }
        [Obsolete("Use ServerTransform2D.RotationRadians instead.")]
        public float ServerRotationRadians2D { get { return ServerTransform2D.RotationRadians; } }
        [Obsolete("Use ServerTransform2D.Scale instead.")]
        public ksVector2 ServerScale2D { get { return ServerTransform2D.Scale; } }
        public ksPropertyMap Properties { get { return PropertySync.Properties; } }
        public bool PredictionEnabled
        {
            get
            {
                // Entities without a sync object never predict, and setting the value on them is
                // ignored.
                return m_syncObject != null && m_syncObject.PredictionEnabled;
            }
            set
            {
                if (m_syncObject != null)
                {
                    m_syncObject.PredictionEnabled = value;
                }
            }
        }
        public ksIPredictor Predictor { get { return m_syncObject != null ? m_syncObject.Predictor : null; } }
        protected bool IsNonInputPredictorAssigned { get { return m_syncObject != null && m_syncObject.IsNonInputPredictorAssigned; } }
        public ksIPredictor NonInputPredictor
        {
            get
            {
                return m_syncObject != null ? m_syncObject.NonInputPredictor : null;
            }
            set
            {
                // These two checks imply that a sync object exists. IsPermanent is true only when
                // there is no sync object and the entity is not destroyed, so an entity that is
                // neither destroyed nor permanent has a non-null m_syncObject. In any other case
                // the assignment is silently ignored.
                if (!IsDestroyed && !IsPermanent)
                {
                    m_syncObject.NonInputPredictor = value;
                }
            }
        }
        protected bool IsInputPredictorAssigned { get { return m_syncObject != null && m_syncObject.IsInputPredictorAssigned; } }

        public ksIPredictor InputPredictor
        {
            get
            {
                return m_syncObject != null ? m_syncObject.InputPredictor : null;
            }
            set
            {
                if (!IsDestroyed && !IsPermanent)
                {
                    m_syncObject.InputPredictor = value;
                }
            }
        }
        public ksIRigidBody RigidBody
        {
            get
            {
                return m_rigidBody;
            }
            set
            {
                // The value is stored on the entity and mirrored to the current controller. The
                // PlayerController setter copies these fields to a newly attached controller, so
                // handles set before attaching carry over.
                m_rigidBody = value;

                if (m_playerController != null)
                {
                    m_playerController.RigidBody = value;
                }
            }
        }
        public ksIRigidBody2D RigidBody2D
        {
            get
            {
                return m_rigidBody2D;
            }
            set
            {
                m_rigidBody2D = value;

                if (m_playerController != null)
                {
                    m_playerController.RigidBody2D = value;
                }
            }
        }
        public ksICharacterController CharacterController
        {
            get
            {
                return m_characterController;
            }
            set
            {
                m_characterController = value;

                if (m_playerController != null)
                {
                    m_playerController.CharacterController = value;
                }
            }
        }
        public ksPlayerController PlayerController
        {
            get
            {
                return m_playerController;
            }
            internal set
            {
                // Without a room the controller cannot be registered or unregistered, so the
                // assignment is ignored. For this reason CleanUp clears the controller before it
                // clears the room.
                if (BaseRoom == null || m_playerController == value)
                {
                    return;
                }

                ksPlayerController oldController = m_playerController;

                // The old controller is removed from the room and the input registrar, and every
                // reference it holds to this entity, its physics and the room's time and physics
                // is cleared before the new controller is wired up.
                if (m_playerController != null)
                {
                    BaseRoom.RemoveControlledEntity(this);
                    BaseRoom.InputRegistrar.UnregisterController(m_playerController);
                    m_playerController.Input = null;
                    m_playerController.Transform = null;
                    m_playerController.RigidBody = null;
                    m_playerController.RigidBody2D = null;
                    m_playerController.CharacterController = null;
                    m_playerController.Time = null;
                    m_playerController.Physics = null;
                    m_playerController.Entity = null;
                }

                m_playerController = value;

                // The new controller gets its physics handles from the entity's current fields and
                // its time and physics from the room. Only then is it registered with the room and
                // the input registrar.
                if (m_playerController != null)
                {
                    m_playerController.Entity = this;
                    m_playerController.RigidBody = m_rigidBody;
                    m_playerController.RigidBody2D = m_rigidBody2D;
                    m_playerController.CharacterController = m_characterController;
                    m_playerController.Time = BaseRoom.Time;
                    m_playerController.Physics = BaseRoom.Physics;
                    BaseRoom.AddControlledEntity(this);
                    BaseRoom.InputRegistrar.RegisterController(m_playerController);
                }

                // No event fires for a destroyed entity. CleanUp also clears the event before
                // detaching the controller, so teardown raises nothing.
                if (OnControllerChange != null && !m_isDestroyed)
                {
                    OnControllerChange(oldController, value);
                }
            }
        }
        /// <summary>
        /// Permanent means there is no sync object, and a destroyed entity is never reported as
        /// permanent.
        /// </summary>
        public bool IsPermanent { get { return m_syncObject == null && !m_isDestroyed; } }
        public ksCollisionFilter CollisionFilter { get { return m_collisionFilter; } set { m_collisionFilter = value; } }
        internal PropertySync PropertySync
        {
            get
            {
                // The property sync is created lazily, so an entity still has one after CleanUp
                // has set it to null.
                if (m_propertySync == null)
                {
                    m_propertySync = new PropertySync();
                }
                return m_propertySync;
            }
            set
            {
                m_propertySync = value;
            }
        }
        public bool IsDestroyed { get { return m_isDestroyed; } internal set { m_isDestroyed = value; } }
        protected internal ksBaseRoom BaseRoom { get { return m_room; } }
        internal SyncObject SyncObject { get { return m_syncObject; } set { m_syncObject = value; } }
        #endregion

        #region Methods
        protected internal abstract void AttachScripts();
        protected internal abstract void InitializeScripts();
        /// <summary>
        /// The order matters here. Identity and room are set first because controller and predictor
        /// setup read them. The virtual Initialize runs before the controller is initialized, and
        /// scripts are attached only at the end. InitializeScripts is not called by this method.
        /// </summary>
        protected internal void Initialize(uint entityId, uint assetId, ksTransformState transform, ksBaseRoom room)
        {
            m_id = entityId;
            m_assetId = assetId;
            m_transform = transform;
            m_room = room;
            m_isDestroyed = false;

            if (m_syncObject != null)
            {
                m_syncObject.ApplyControllerUpdate(false);
            }

            Initialize();

            if (m_syncObject != null)
            {
                if (m_playerController != null)
                {
                    m_playerController.Initialize();
                }

                // The input predictor is chosen only when a controller is attached and has
                // UseInputPrediction set; otherwise the non-input predictor is used. For example,
                // an entity with no controller gets NonInputPredictor.
                if (PredictionEnabled)
                {
                    m_syncObject.SetPredictor(m_playerController != null && m_playerController.UseInputPrediction ? InputPredictor : NonInputPredictor);
                }
            }

            AttachScripts();
        }
        protected internal virtual void Initialize()
        {
        }
        /// <summary>
        /// OnControllerChange is cleared before PlayerController is set to null, so detaching
        /// raises no event. The room is cleared only after the controller is detached, because the
        /// setter needs it. Id, AssetId, the sync object and the destroyed flag are left unchanged.
        /// </summary>
        protected void CleanUp()
        {
            OnControllerChange = null;
            PlayerController = null;
            Type = null;
            OnRPC.Clear();
            OnDestroy = null;
            m_room = null;
            m_propertySync = null;
            m_rigidBody = null;
            m_rigidBody2D = null;
            m_characterController = null;
            m_collisionFilter = null;
            m_transform = null;
            m_transform2D = null;
            m_serverTransform2D = null;
        }
        protected internal abstract void Destroy(bool isSyncGroupRemoval);
        protected internal virtual void UpdatePosition()
        {
        }
        protected internal virtual void UpdateRotation()
        {
        }
        protected internal virtual void UpdateScale()
        {
        }
        /// <summary>
        /// The default supplies a linear predictor and returns true.
        /// </summary>
        protected internal virtual bool CreateNonInputPredictor(out ksIPredictor predictor)
        {
            predictor = ksLinearPredictor.Create();
            return true;
        }
        /// <summary>
        /// The default supplies a converging input predictor and returns true.
        /// </summary>
        protected internal virtual bool CreateInputPredictor(out ksIPredictor predictor)
        {
            predictor = new ksConvergingInputPredictor();
            return true;
        }
        public void CallRPC(uint rpcId, params ksMultiType[] arguments)
        {
            // Forwards the call to the room with this entity's Id. It needs BaseRoom, which is
            // null before Initialize and after CleanUp.
            BaseRoom.CallEntityRPC(Id, rpcId, arguments);
        }
        internal void InvokeDestroy(bool isSyncGroupRemoval)
        {
            if (OnDestroy != null)
            {
                try
                {
                    OnDestroy(isSyncGroupRemoval);
                }
                catch (Exception ex)
                {
                    // Handler exceptions are reported instead of propagated. If one handler
                    // throws, the handlers after it in the delegate's invocation list do not run.
                    ksExceptionHandler.Handle("Exception caught calling destroy handlers for entity type '" + Type + "'.", ex);
                }
            }
        }
        protected internal abstract bool InvokeRPC(uint rpcId, ksMultiType[] rpcArgs);
        internal void ExecuteRPC(uint rpcId, ksMultiType[] rpcArgs)
        {
            // Handlers registered through RegisterRPC run first, in list order, and then the
            // subclass's InvokeRPC gets its turn.
            ksLinkedList<ksBaseEntity.RPCHandler> rpcs = m_rpcEventMap.GetHandlers(rpcId);

            try
            {
                bool wasInvoked = rpcs.Count > 0;

                if (wasInvoked)
                {
                    foreach (ksBaseEntity.RPCHandler rpc in rpcs)
                    {
                        rpc(rpcArgs);
                    }
                }

                // The warning is logged only when no registered handler ran and InvokeRPC also
                // returned false. For example, with one handler registered for id 7, a call with
                // id 7 runs that handler and logs nothing, whatever InvokeRPC returns.
                wasInvoked |= InvokeRPC(rpcId, rpcArgs);

                if (!wasInvoked)
                {
                    ksLog.Warning(this, "Server tried to call RPC with id " + rpcId + " on entity " + Id + ", but no RPC handlers are registered with that id.");
                }
            }
            catch (TargetInvocationException ex)
            {
                // A TargetInvocationException wraps an exception thrown inside a reflection call,
                // so its inner exception is reported. A throw from any handler skips the remaining
                // handlers and InvokeRPC.
                ksExceptionHandler.Handle("Exception caught while calling entity RPC handlers for RPC with id " + rpcId + " on entity " + Id, ex.InnerException);
            }
            catch (Exception ex)
            {
                ksExceptionHandler.Handle("Exception caught while calling entity RPC handlers for RPC with id " + rpcId + " on entity " + Id, ex);
            }
        }

        public void RegisterRPC(uint rpcId, RPCHandler rpcHandler)
        {
            // Null handlers are ignored, both here and in UnregisterRPC.
            if (rpcHandler != null)
            {
                OnRPC[rpcId] += rpcHandler;
            }
        }
        public void UnregisterRPC(uint rpcId, RPCHandler rpcHandler)
        {
            if (rpcHandler != null)
            {
                OnRPC[rpcId] -= rpcHandler;
            }
        }
        [Obsolete("Smoothed properties are configured by the predictor instead.")]
        public void SetPredictionBehaviour(uint propertyId, ksPredictionBehaviour behaviour)
        {
        }
        [Obsolete("Use Predictor.IsPredictedProperty(propertyId) instead.")]
        public ksPredictionBehaviour GetPredictionBehaviour(uint propertyId)
        {
            // Returns a default-constructed value, because this class stores no per-property
            // prediction behaviour.
            return new ksPredictionBehaviour();
        }

        public ksMultiType GetPropertyServerValue(uint propertyId)
        {
            // Goes through PropertySync, which is created on demand.
            return PropertySync.GetPropertyServerValue(propertyId);
        }
        #endregion

        #region Private Members
        private uint m_id;
        private string m_type;
        private uint m_assetId;
        private bool m_useControllerTransform;
        private ksIReadOnlyTransform m_transform;
        private ksReadOnlyTransform2D m_transform2D;
        /// <summary>
        /// Cached 2D view of ServerTransform. It is reset in CleanUp, and also when a new transform
        /// is assigned while no sync object exists.
        /// </summary>
        private ksIReadOnlyTransform2D m_serverTransform2D;
        private ksIRigidBody m_rigidBody;
        private ksIRigidBody2D m_rigidBody2D;
        private ksICharacterController m_characterController;
        private ksPlayerController m_playerController;
        private ksCollisionFilter m_collisionFilter;
        private PropertySync m_propertySync;
        private bool m_isDestroyed;
        private ksBaseRoom m_room;
        private SyncObject m_syncObject;
        private ksEventMap<ksBaseEntity.RPCHandler> m_rpcEventMap = new ksEventMap<ksBaseEntity.RPCHandler>();
        /// <summary>
        /// Stays -1 until a value is assigned through Index.
        /// </summary>
        private int m_index = -1;
        #endregion
    }
}
