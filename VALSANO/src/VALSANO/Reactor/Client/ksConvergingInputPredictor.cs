/*
 * Client-side prediction for an entity the local player controls: each local input is stored,
 * simulated on a locally predicted transform, and recorded as a history frame in per-channel
 * smoothers for position, rotation, scale and configured custom properties. InputUpdate queues
 * inputs, ClientUpdate simulates the queued ones and eases the rendered values toward an
 * extrapolated prediction, and ServerUpdate drops the history the server has caught up with. The
 * server value plus the remaining history deltas gives the predicted server value. When the
 * server's change rate differs from the client's by more than a tolerance, ReplayInputs
 * re-simulates all stored inputs from the server state. MoveCheck sweeps the entity through the
 * room's physics so predicted and rendered positions stop at colliders.
 */
namespace VALSANO.Reactor.Client
{
    using System;
    using System.Collections.Generic;
    using UE = UnityEngine;

    /// <summary>
    /// An input predictor which converges on the server's position, but performs movement checks to test if the client's position is valid.
    /// </summary>
    public partial class ksConvergingInputPredictor : ksIPredictor
    {
        #region Settings
        /// <summary>
        /// Gets or sets an object that defines settings for this predictor. Each predictor instance must have a unique settings object.
        /// </summary>
        public ConfigData Config 
        {
            get
            {
                // A predictor still using the shared ConfigData.Default reports null here, so
                // callers can tell it has no settings object of its own.
                return m_config != ConfigData.Default ? m_config : null;
            }
            set
            {
                // Null falls back to the shared defaults; Initialize does the same when Config was
                // never assigned.
                m_config = value == null ? ConfigData.Default : value;
            }
        }
        /// <summary>
        /// Read directly by the static MoveCheck and by every update; null only until Config is set
        /// or Initialize runs.
        /// </summary>
        private ConfigData m_config;
        #endregion

        #region Predictor implementation
        /// <summary>
        /// Gets a bool indicating whether the predictor requires a player controller.
        /// </summary>
        public bool RequiresController 
        { 
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets or sets an overlap query object this predictor uses for checking movement.
        /// </summary>
        public object QueryObject 
        {
            get
            {
                return m_queryObject;
            }
            set
            {
                // Only entities, colliders and shapes can serve as a sweep object. Anything else
                // is logged and stored as null, which makes MoveCheck return the target unchecked
                // for entities in its first branch.
                if (!(value is ksIEntity) && !(value is ksICollider) && !(value is ksShape))
                {
                    ksLog.Warning(this, "QueryObject must be an entity, collider, or shape.");
                    value = null;
                }

                m_queryObject = value;
            }
        }
        private object m_queryObject;

        /// <summary>
        /// Gets or sets an optional filter that is used in combination with the query flags
        /// to determine if a collision hit should be exlcuded from the tested results.
        /// </summary>
        public ksIQueryFilter QueryFilter 
        {
            get
            {
                return m_queryFilter;
            }
            set
            {
                m_queryFilter = value;
            }
        }
        private ksIQueryFilter m_queryFilter;

        /// <summary>
        /// Gets or sets the query flags used to determine if a collision hit should be excluded from the tested results.
        /// The default simulation filter uses IsTrigger and IsKinematic as query flags.
        /// </summary>
        public ksQueryFlags QueryFlags 
        {
            get
            {
                return m_queryFlags;
            }
            set
            {
                m_queryFlags = value;
            }
        }
        /// <summary>
        /// Default flags include dynamic, kinematic and trigger hits; KinematicFilter tests
        /// IsDynamic, IsKinematic and NoAutoBlockFilter from this value.
        /// </summary>
        private ksQueryFlags m_queryFlags = ksQueryFlags.IsDynamic | ksQueryFlags.IsKinematic | ksQueryFlags.IsTrigger;
        #endregion

        #region Predictor static methods
        /// <summary>
        /// A movement filter that tests using the predictor assigned to an entity.
        /// </summary>
        public static ksVector3 MoveCheck(ksBaseEntity entity, ksVector3 startPosition, ksVector3 targetPosition, bool isRenderPosition)
        {
            // Mine the predictor to get settings from it.
            ksConvergingInputPredictor predictor = entity.Predictor as ksConvergingInputPredictor;
            // Entities whose predictor is another type, or none, keep the target position
            // unchanged.
            if (predictor == null)
            {
                return targetPosition;
            }

            // Sweep settings (iterations, slide angles, separation offset) come from the
            // predictor's config; the query fields are filled in per branch below.
            ksSweepSlideParams slideParams = predictor.m_config.SlideParams;
            // Non-physics means no 3D body, no 2D body and no character controller.
            bool nonPhysicsEntity = entity.RigidBody == null && entity.RigidBody2D == null && entity.CharacterController == null;
            bool kinematicEntity = (entity.RigidBody != null && entity.RigidBody.IsKinematic) || (entity.RigidBody2D != null && entity.RigidBody2D.IsKinematic);
            // Worked cases: a non-physics entity, or a kinematic one that is checking a predicted
            // server position (isRenderPosition false) or has CheckKinematicDynamicCollisions off,
            // can only be swept with the custom QueryObject.
            if (nonPhysicsEntity || (kinematicEntity && (!isRenderPosition || !predictor.m_config.CheckKinematicDynamicCollisions)))
            {
                // No overlap checks and collisions must be handled by entity code.
                if (predictor.QueryObject == null)
                {
                    return targetPosition;
                }

                // Use query object for sweep and filtering parameters.
                slideParams.QueryObject = predictor.QueryObject;
                slideParams.Filter = predictor.QueryFilter;
                slideParams.Flags = predictor.QueryFlags;
            }
            else if (kinematicEntity)
            {
                // Kinematic entity checking a render position with collision checks on: a shape
                // QueryObject takes precedence over the entity's own colliders.
                if (predictor.QueryObject != null && predictor.QueryObject is ksShape)
                {
                    // Use query object for sweep and filtering parameters.
                    slideParams.QueryObject = predictor.QueryObject;
                    slideParams.Filter = predictor.QueryFilter;
                    slideParams.Flags = predictor.QueryFlags;
                }
                else
                {
                    // Optimized kinematic entity that only interacts with dynamic entities.
                    slideParams.Entity = entity;
                    // The filter is static and shared by all predictors, so its Predictor is
                    // overwritten on every call and reflects only the predictor being checked now.
                    slideParams.Filter = m_kinematicFilter;
                    slideParams.Flags = ksQueryFlags.IsDynamic | ksQueryFlags.IsKinematic | ksQueryFlags.IsTrigger;

                    // Set predictor in filter for custom query object.
                    m_kinematicFilter.Predictor = predictor;
                }
            }
            else
            {
                // Use the simulation filter to respect the same collisions as server simulation.
                slideParams.Entity = entity;
                // Dynamic bodies and character controllers land here; NoAutoBlockFilter is added
                // to the flags only in this branch.
                slideParams.Filter = m_simulationFilter;
                slideParams.Flags = ksQueryFlags.IsDynamic | ksQueryFlags.IsKinematic | ksQueryFlags.IsTrigger | ksQueryFlags.NoAutoBlockFilter;
            }

            // When physics does not auto-sync, transforms are pushed before the query so the sweep
            // sees current collider poses.
            if (!entity.BaseRoom.Physics.AutoSync)
            {
                // Setup query transforms.
                entity.BaseRoom.Physics.SyncTransforms();
            }

            // The entity is excluded so its own colliders never stop the sweep; the entity's
            // current rotation is used for the whole path.
            slideParams.ExcludeEntity = entity;
            slideParams.Origin = startPosition;
            slideParams.Rotation = entity.Transform.Rotation;
            slideParams.End = targetPosition;
            slideParams.CollideCallback = null;

            ksVector3 position = new ksVector3();
            // SweepAndSlide writes the final slid position into position; its return value is not
            // used here.
            entity.BaseRoom.Physics.SweepAndSlide(slideParams, out position);

            // Perform a recovery overlap check in case the sweep ended with us inside a collider.
            ksVector3 recovery = new ksVector3();
            // Recovery is skipped when the sweep object type is an entity; otherwise it is skipped
            // only for a character controller that disables overlap recovery.
            if (slideParams.ObjectType != ksQueryObjectTypes.ENTITY)
            {
                if (entity.CharacterController == null || entity.CharacterController.EnableOverlapRecovery)
                {
                    slideParams.Origin = position;
                    // Depenetrate reports whether an overlap was found, using the separation
                    // offset; the push-out vector is then added to the swept position.
                    if (entity.BaseRoom.Physics.Depenetrate(slideParams, out recovery, null, slideParams.SeparationOffset))
                    {
                        position += recovery;
                    }
                }
            }

            return position;
        }
        #endregion

        #region Predictor implementation
        /// <summary>
        /// Creates the predictor
        /// </summary>
        [Obsolete("Use the constructor instead.")]
        public static ksConvergingInputPredictor Create()
        {
            return new ksConvergingInputPredictor();
        }

        /// <summary>
        /// Called for initialization of the predictor before attaching.
        /// </summary>
        /// <param name="room">The room.</param>
        /// <param name="entity">The entity.</param>
        /// <param name="player">The player.</param>
        /// <returns><c>true</c> if initialization was successful; <c>false</c> otherwise.</returns>
        public bool Initialize(ksBaseRoom room, ksBaseEntity entity, ksBasePlayer player)
        {
            // An instance binds to one entity at a time; m_entity is cleared only by Detached, so
            // the same instance can be initialized again only after detaching.
            if (m_entity != null)
            {
                ksLog.Error(this, "You tried to assign a converging input predictor that was already assigned. Construct a new one instead.");
                return false;
            }

            // Initialize member variables
            m_time = room.Time;
            m_entity = entity;
            m_rigidBody = entity.RigidBody;
            m_rigidBody2D = entity.RigidBody2D;
            // Cached once here; a kinematic flag changed on the body later is not reflected in
            // this field.
            m_isKinematic = (m_rigidBody != null && m_rigidBody.IsKinematic) || (m_rigidBody2D != null && m_rigidBody2D.IsKinematic);

            // Fall back to the default settings
            if (m_config == null)
            {
                m_config = ConfigData.Default;
            }

            // Setup smoothers
            if (!m_config.UseClientOnlyPosition)
            {
                // A channel marked client-only gets no smoother. A null smoother makes
                // ClientUpdate render that channel straight from the locally simulated transform
                // and keeps it out of server correction.
                m_positionSmoother = new Smoother<ksVector3, ksVector3, ThreeSpace>();
            }

            if (!m_config.UseClientOnlyRotation)
            {
                m_rotationSmoother = new Smoother<ksQuaternion, ksVector3, RotationSpace>();
            }

            if (!m_config.UseClientOnlyScale)
            {
                m_scaleSmoother = new Smoother<ksVector3, ksVector3, ThreeSpace>();
            }

            // Setup smoothers for custom properties
            if (m_config.PredictedProperties.Count > 0)
            {
                // Every configured id starts as missing, and ServerUpdate builds each property's
                // smoother only once a first server value for it arrives. Ids added to
                // PredictedProperties after this point are never picked up.
                m_missingProperties = new List<uint>();
                foreach (uint propertyId in m_config.PredictedProperties.Keys)
                {
                    m_missingProperties.Add(propertyId);
                }
            }

            return true;
        }

        /// <summary>
        /// Called when the predictor is initialized on an entity and the controlling player's
        /// index is found.
        /// </summary>
        public void Enabled()
        {
            // Listen for when the controller is changed
            m_entity.OnControllerChange += PlayerControllerChanged;

            // Initialize the predicted transform. Will sync up with first server update.
            m_predictedTransform.Position = m_entity.Transform.Position;
            // Until the first server update the predicted transform equals the entity's transform;
            // channels with a smoother are overwritten from it in ProcessInput.
            m_predictedTransform.Rotation = m_entity.Transform.Rotation;
            m_predictedTransform.Scale = m_entity.Transform.Scale;
        }

        /// <summary>
        /// Called when the parent entity is destroyed.
        /// </summary>
        public void Disabled()
        {
            // Unsubscribing here keeps PlayerControllerChanged, which calls Disabled then Enabled,
            // from registering a second handler.
            m_entity.OnControllerChange -= PlayerControllerChanged;
            // Resets the time bookkeeping that ServerUpdate uses to trim covered inputs.
            m_historyTime = 0;
            m_teleportState = null;
            // Each stored input's CleanUp runs before the list is cleared; m_newInputs holds
            // frames from the same inputs, so it is only cleared.
            foreach (InputFrame frame in m_inputFrames)
            {
                frame.Input.CleanUp();
            }
            m_inputFrames.Clear();
            m_newInputs.Clear();
            foreach (ISmoother smoother in IterateSmoothers())
            {
                // ClearHistory also sets each predicted server value back to the last server
                // value, dropping all local prediction. Property smoothers themselves stay in
                // m_propertySmoothers.
                smoother.ClearHistory();
            }
        }

        /// <summary>
        /// Called when the predictor is unassigned from an entity and needs to clean up.
        /// </summary>
        public void Detached()
        {
            // Inputs are cleaned up and the entity, clock, bodies and transform smoothers
            // released; clearing m_entity lets Initialize accept this instance again.
            foreach (InputFrame frame in m_inputFrames)
            {
                frame.Input.CleanUp();
            }
            m_entity = null;
            m_time = null;
            m_rigidBody = null;
            m_rigidBody2D = null;
            m_positionSmoother = null;
            m_rotationSmoother = null;
            m_scaleSmoother = null;
        }

        /// <summary>
        /// Gets a boolean indicating if the property is predictive.
        /// </summary>
        /// <param name="propertyId">Property ID</param>
        /// <returns>True if the property is predicted</returns>
        public bool IsPredictedProperty(uint propertyId)
        {
            PropertyBehaviour behaviour;
            // True only when the id is configured and its behaviour type is not NONE; CLIENT
            // properties count as predicted.
            return m_config.PredictedProperties.TryGetValue(propertyId, out behaviour) && behaviour.Type.Type != ksPredictionBehaviour.Types.NONE;
        }

        private ISmoother CreateSmoother(PropertyBehaviour behaviour)
        {
            // Maps each behaviour type to a smoother over the matching vector space. NONE, CLIENT
            // and any other type yield null, and ServerUpdate then adds no smoother.
            switch (behaviour.Type.Type)
            {
                case ksPredictionBehaviour.Types.LINEAR_FLOAT:
                    return new Smoother<float, float, OneSpace>();

                case ksPredictionBehaviour.Types.LINEAR_VECTOR2:
                    return new Smoother<ksVector2, ksVector2, TwoSpace>();

                case ksPredictionBehaviour.Types.LINEAR_VECTOR3:
                    return new Smoother<ksVector3, ksVector3, ThreeSpace>();

                case ksPredictionBehaviour.Types.LINEAR_COLOR:
                    return new Smoother<ksColor, ksColor, ColorSpace>();

                case ksPredictionBehaviour.Types.WRAP_FLOAT:
                    Smoother<float, float, RangeSpace> smoother = new Smoother<float, float, RangeSpace>();
                    // The range from the behaviour is set on the RangeSpace before the smoother is
                    // handed out and used.
                    smoother.VectorSpace.SetRange(behaviour.Type.Min, behaviour.Type.Max);
                    return smoother;

                case ksPredictionBehaviour.Types.SPHERICAL_VECTOR2:
                    return new Smoother<ksVector2, ksVector2, CircleSpace>();

                case ksPredictionBehaviour.Types.SPHERICAL_VECTOR3:
                    // Spherical 3D vectors use a separate SphereSpace.Delta type for steps instead
                    // of ksVector3.
                    return new Smoother<ksVector3, SphereSpace.Delta, SphereSpace>();

                case ksPredictionBehaviour.Types.QUATERNION:
                    return new Smoother<ksQuaternion, ksVector3, RotationSpace>();

                default:
                    return null;
            }
        }

        /// <summary>
        /// Called when a new server update is received
        /// </summary>
        /// <param name="state">The authoritative transform</param>
        /// <param name="properties">The authoritative entity properties</param>
        /// <param name="teleported">Whether the entity was teleported</param>
        /// <param name="idle">Whether the entity had completely stopped at the time of the snapshot</param>
        public bool ServerUpdate(ksReadOnlyTransformState state, Dictionary<uint, ksMultiType> properties, bool teleported, bool idle)
        {
            // Check for any new properties
            if (m_missingProperties != null && properties != null)
            {
                // Walks backwards so RemoveAt(i) does not shift entries still to be visited. An id
                // stays in the list until an update carries a value for it.
                for (int i = m_missingProperties.Count - 1; i >= 0; i--)
                {
                    ksMultiType value;
                    uint propertyId = m_missingProperties[i];
                    if (properties.TryGetValue(propertyId, out value))
                    {
                        PropertyBehaviour behaviour;
                        // An id the server sends but PredictedProperties does not contain is still
                        // removed below, without a smoother.
                        if (m_config.PredictedProperties.TryGetValue(propertyId, out behaviour))
                        {
                            // CLIENT properties are never corrected; ClientUpdate copies their
                            // entity value into the rendered properties each frame.
                            if (behaviour.Type.Type == ksPredictionBehaviour.Types.CLIENT)
                            {
                                // With no entity bound, the id is skipped without being removed,
                                // so a later update retries it.
                                if (m_entity == null)
                                {
                                    // Too recently initialized properties need to be reset in callback instead
                                    continue;
                                }

                                if (m_fullClientProperties == null)
                                {
                                    m_fullClientProperties = new List<uint>();
                                }

                                m_fullClientProperties.Add(propertyId);
                            }
                            else
                            {
                                // A new smoother starts with its predicted value equal to the
                                // server value and one zero frame per stored input, so the Advance
                                // calls later in this method, which drop or shrink one frame per
                                // input, find frames to act on.
                                ISmoother smoother = CreateSmoother(behaviour);
                                if (smoother != null)
                                {
                                    m_propertySmoothers.Add(new KeyValuePair<uint, ISmoother>(propertyId, smoother));
                                    smoother.SetServerValue(value);
                                    smoother.PredictServerValue();
                                    smoother.ZeroFillHistory(m_inputFrames.Count);
                                }
                            }
                        }

                        // Removed even when CreateSmoother returned null, so an id is examined
                        // only once after its first value arrives, unless skipped above.
                        m_missingProperties.RemoveAt(i);
                    }
                }
            }

            // Check for an update from a teleport (instantaneous movement)
            if (teleported)
            {
                // Only the latest teleport is kept; ClientUpdate applies it to the render
                // transform once and clears it.
                if (m_teleportState == null) 
                {
                    m_teleportState = new ksTransformState();
                }
                m_teleportState.Position = state.Position;
                m_teleportState.Rotation = state.Rotation;
                m_teleportState.Scale = state.Scale;
            }

            // Process all acknowledged inputs
            if (m_entity.BaseRoom.InputAcknowledged)
            {
                // Keeps one latency's worth of input time and treats the rest as processed by the
                // server. Example: latency 0.08 s, m_historyTime 0.2 s, four 0.05 s inputs:
                // processedTime is 0.12, two inputs are dropped (0.1 s), the third is cut by 0.02
                // s (ratio 0.4) to 0.03 s, leaving 0.08 s.
                float processedTime = Math.Max(0, m_historyTime - m_latency);
                m_historyTime -= processedTime;
                while (m_inputFrames.Count > 0 && processedTime > 0)
                {
                    // A whole frame is dropped from the input list and, through Advance(), the
                    // oldest history frame from every smoother, which removes that step from the
                    // predicted server value.
                    if (processedTime >= m_inputFrames.First.UnscaledDeltaTime)
                    {
                        // Discard the time
                        processedTime -= m_inputFrames.First.UnscaledDeltaTime;

                        // Discard the whole input and update the smoothing
                        m_inputFrames.First.Input.CleanUp();
                        m_inputFrames.RemoveAt(0);
                        foreach (ISmoother smoother in IterateSmoothers())
                        {
                            smoother.Advance();
                        }
                    }
                    else
                    {
                        // Reduce the delta time of this input
                        var first = m_inputFrames[0];

                        // Fraction of this input the server has covered; Advance(t) shrinks each
                        // smoother's oldest delta to 1 - t of its size while its change rate
                        // stays.
                        float timeRatio = processedTime / first.UnscaledDeltaTime;

                        foreach (ISmoother smoother in IterateSmoothers())
                        {
                            smoother.Advance(timeRatio);
                        }

                        first.UnscaledDeltaTime -= processedTime;
                        // InputFrame is a struct, so the shortened copy must be written back into
                        // the list.
                        m_inputFrames[0] = first;

                        break;
                    }
                }
            }

            // Compare change rates
            bool needsResnap = CompareChangeRates(state, properties);

            // Set server values for all smoothers.
            if (m_positionSmoother != null)
            {
                // CompareChangeRates ran above while ServerValue still held the previous update,
                // which its change-rate step needs; only now are the new server values stored.
                m_positionSmoother.ServerValue = state.Position;
            }
            if (m_rotationSmoother != null)
            {
                m_rotationSmoother.ServerValue = state.Rotation;
            }
            if (m_scaleSmoother != null)
            {
                m_scaleSmoother.ServerValue = state.Scale;
            }
            // Properties absent from this update keep their previous server value.
            foreach (var kv in m_propertySmoothers)
            {
                ksMultiType value;
                if (properties != null && properties.TryGetValue(kv.Key, out value))
                {
                    kv.Value.SetServerValue(value);
                }
                // Skipped on resnap because ReplayInputs clears each property smoother's history,
                // which resets its predicted value to the server value.
                if (!needsResnap)
                {
                    kv.Value.PredictServerValue();
                }
            }

            if (needsResnap)
            {
                // A change rate outside tolerance discards the local history and re-simulates all
                // stored inputs from the server state.
                ReplayInputs(state);
            }
            else
            {
                // Resnap the server prediction for all smoothers
                if (m_positionSmoother != null)
                {
                    // Predicted server value = new server value plus the deltas of the history
                    // frames still held.
                    m_positionSmoother.PredictServerValue();
                }
                if (m_rotationSmoother != null)
                {
                    m_rotationSmoother.PredictServerValue();
                }
                if (m_scaleSmoother != null)
                {
                    m_scaleSmoother.PredictServerValue();
                }
                if (m_positionSmoother != null && m_config.MoveCheck != null)
                {
                    // The predicted position is swept from the server position with
                    // isRenderPosition false, so the prediction stops at geometry between the two.
                    m_positionSmoother.PredictedServerValue = m_config.MoveCheck(m_entity, state.Position, m_positionSmoother.PredictedServerValue, false);
                }
            }

            return true;
        }

        /// <summary>
        /// Called when a new client frame is rendered
        /// </summary>
        /// <param name="state">The transform</param>
        /// <param name="properties">The entity properties</param>
        public bool ClientUpdate(ksTransformState state, Dictionary<uint, ksMultiType> properties)
        {
            // RPCLatency is in milliseconds; a zero or negative reading uses DefaultLatency (0.08
            // s by default).
            m_latency = m_entity.BaseRoom.RPCLatency / 1000.0f;
            if (m_latency <= 0)
            {
                m_latency = m_config.DefaultLatency;
            }

            // A teleport overrides the incoming render transform once; convergence then starts
            // from the teleported values.
            if (m_teleportState != null)
            {
                state.Position = m_teleportState.Position;
                state.Rotation = m_teleportState.Rotation;
                state.Scale = m_teleportState.Scale;
                m_teleportState = null;
            }

            // Process new inputs
            foreach (InputFrame frame in m_newInputs)
            {
                // Queued inputs are simulated here, one ProcessInput each, in the order
                // InputUpdate queued them.
                ProcessInput(frame);
            }
            m_newInputs.Clear();

            // Clamped to MaxDeltaTime (0.05 s by default) so a long frame cannot converge in one
            // large jump; a zero delta skips all render updates.
            float unscaledDeltaTime = Math.Min(m_config.MaxDeltaTime, m_time.UnscaledDelta);

            if (unscaledDeltaTime > 0)
            {
                // Set the render values if there's a change rate calculation
                if (m_fullClientProperties != null)
                {
                    for (int i = 0; i < m_fullClientProperties.Count; i++)
                    {
                        uint propertyId = m_fullClientProperties[i];
                        // CLIENT properties render the entity's own value; writing through the
                        // dictionary indexer adds the key if absent.
                        properties[propertyId] = m_entity.Properties[propertyId];
                    }
                }

                // The position before convergence is kept for the tunnel test and as the sweep
                // start.
                ksVector3 beforePosition = state.Position;

                // Each channel moves a fraction of the way to its extrapolated prediction; with
                // latency 0.08 s, ConvergeMultiplier 0.05 and a 0.016 s delta the fraction is
                // 0.016 / 0.084, about 0.19. Client-only channels render the simulated transform
                // directly.
                state.Position = m_positionSmoother != null ? m_positionSmoother.Interpolate(state.Position, unscaledDeltaTime, m_latency, m_config.ConvergeMultiplier) : m_predictedTransform.Position;
                state.Rotation = m_rotationSmoother != null ? m_rotationSmoother.Interpolate(state.Rotation, unscaledDeltaTime, m_latency, m_config.ConvergeMultiplier) : m_predictedTransform.Rotation;
                state.Scale = m_scaleSmoother != null ? m_scaleSmoother.Interpolate(state.Scale, unscaledDeltaTime, m_latency, m_config.ConvergeMultiplier) : m_predictedTransform.Scale;

                // Perform a move check to tunnel through small object
                if (m_positionSmoother != null && m_config.MoveCheck != null)
                {
                    // Determine the tunnel distance
                    if (m_config.TunnelDistance < 0 && m_autoTunnelDistance < 0)
                    {
                        // Computed once and cached; without a calculator it is 1.0.
                        m_autoTunnelDistance = ConfigData.TunnelDistanceCalculator == null ? 1.0f : ConfigData.TunnelDistanceCalculator(m_entity);
                    }
                    // A negative TunnelDistance (the default -1) selects the automatic value. The
                    // sweep runs when the pre-convergence position lies within tunnelDistance of
                    // the server position, or the step does not head toward it (dot at most zero,
                    // including no movement). Example: before (0,0,0), server (5,0,0), distance 1:
                    // a step to (0.5,0,0) has dot 2.5 and is used unswept; a step to (-0.1,0,0)
                    // has dot -0.5 and is swept. Zero distance leaves only the heading test.
                    float tunnelDistance = m_config.TunnelDistance < 0 ? m_autoTunnelDistance : m_config.TunnelDistance;

                    // Tunnel if the client position is close to the server position or the smoothed position is heading towards the server position.
                    if ((tunnelDistance > 0 && (beforePosition - m_positionSmoother.ServerValue).MagnitudeSquared() < tunnelDistance * tunnelDistance) ||
                        ksVector3.Dot(state.Position - beforePosition, m_positionSmoother.ServerValue - beforePosition) <= 0)
                    {
                        // This will do a sweep test to determine exactly where to stop the client rather than using the result directly.
                        state.Position = m_config.MoveCheck(m_entity, beforePosition, state.Position, true);
                    }
                }

                // Converge custom properties
                foreach (KeyValuePair<uint, ISmoother> propertySmoother in m_propertySmoothers)
                {
                    // Every smoothed id must be in properties, since the dictionary indexer read
                    // throws for a missing key.
                    ksMultiType value = properties[propertySmoother.Key];
                    properties[propertySmoother.Key] = propertySmoother.Value.Interpolate(value, unscaledDeltaTime, m_latency, m_config.ConvergeMultiplier);
                }
            }

            return true;
        }

        /// <summary>
        /// Called when the local input is updated (every tick).
        /// </summary>
        /// <param name="input">The input</param>
        public void InputUpdate(ksInput input)
        {
            m_latency = m_entity.BaseRoom.RPCLatency / 1000.0f;
            if (m_latency <= 0)
            {
                m_latency = m_config.DefaultLatency;
            }

            // Uses the clock's adjusted delta, clamped to MaxDeltaTime like the render delta.
            float unscaledDeltaTime = Math.Min(m_config.MaxDeltaTime, m_time.AdjustedUnscaledDelta);

            // If a rewind from the server is causing the local time delta to go negative.
            if (unscaledDeltaTime <= 0)
            {
                return;
            }

            // The time scale is stored so replays simulate each input with the scale that was
            // active for it.
            InputFrame inputFrame = new InputFrame(input, unscaledDeltaTime, m_time.TimeScale);

            m_inputFrames.Add(inputFrame);
            // The frame goes into both lists: m_inputFrames keeps it until the server covers its
            // time, m_newInputs until ClientUpdate simulates it.
            m_newInputs.Add(inputFrame);
            // m_historyTime totals unscaled input time; ServerUpdate trims it back to the latency.
            m_historyTime += unscaledDeltaTime;
        }

        /// <summary>
        /// Called when the player controlling the entity changes.
        /// </summary>
        /// <param name="oldController">Old player controller</param>
        /// <param name="newController">New player controller</param>
        private void PlayerControllerChanged(ksPlayerController oldController, ksPlayerController newController)
        {
            // Only a change to a non-null controller restarts prediction, discarding history and
            // re-reading the entity transform.
            if (newController != null)
            {
                Disabled();
                Enabled();
            }
        }

        /// <summary>
        /// Processes an input.
        /// </summary>
        /// <param name="frame"></param>
        private void ProcessInput(InputFrame frame)
        {
            // Sync predicted transform for simulation
            if (m_positionSmoother != null)
            {
                // Simulation continues from the predicted server value, not the rendered value, so
                // render convergence does not feed back into prediction.
                m_predictedTransform.Position = m_positionSmoother.PredictedServerValue;
            }
            if (m_rotationSmoother != null)
            {
                m_predictedTransform.Rotation = m_rotationSmoother.PredictedServerValue;
            }
            if (m_scaleSmoother != null)
            {
                m_predictedTransform.Scale = m_scaleSmoother.PredictedServerValue;
            }

            // Predict custom properties
            foreach (KeyValuePair<uint, ISmoother> propertySmoother in m_propertySmoothers)
            {
                // The value before this input is saved for extrapolation below and written to the
                // entity so the simulation starts from it.
                ksMultiType value = propertySmoother.Value.GetPredictedServerValue();
                m_predictedServerProperties[propertySmoother.Key] = value;
                m_entity.Properties[propertySmoother.Key] = value;
            }

            // Simulate the input
            ksVector3 beforePosition = m_predictedTransform.Position;
            ksQuaternion beforeRotation = m_predictedTransform.Rotation;
            ksVector3 beforeScale = m_predictedTransform.Scale;

            // The controller gets unscaled time plus the time scale, while rigid-body motion gets
            // scaled time; for example 0.05 s at scale 0.5 passes 0.025 s.
            ksPredictorUtils.UpdateController(m_entity, m_predictedTransform, frame.UnscaledDeltaTime, frame.TimeScale, frame.Input);
            ksPredictorUtils.ApplyRigidBodyMotion(m_entity, m_predictedTransform, frame.UnscaledDeltaTime * frame.TimeScale, m_config.SlideParams);

            // Each input adds one history frame to every smoother, as ReplayInputs does, so that
            // ServerUpdate can drop one per acknowledged input.
            AddHistoryFrame(frame.UnscaledDeltaTime);

            // Extrapolate the smoothing values forward
            if (m_positionSmoother != null)
            {
                // Sets the interpolation target from this input's step; see
                // Smoother.ExtrapolatePrediction for the arithmetic.
                m_positionSmoother.ExtrapolatePrediction(beforePosition, m_predictedTransform.Position, frame.UnscaledDeltaTime, m_latency, m_config.ConvergeMultiplier);
            }
            if (m_rotationSmoother != null)
            {
                m_rotationSmoother.ExtrapolatePrediction(beforeRotation, m_predictedTransform.Rotation, frame.UnscaledDeltaTime, m_latency, m_config.ConvergeMultiplier);
            }
            if (m_scaleSmoother != null)
            {
                m_scaleSmoother.ExtrapolatePrediction(beforeScale, m_predictedTransform.Scale, frame.UnscaledDeltaTime, m_latency, m_config.ConvergeMultiplier);
            }

            // Extrapolate custom properties
            foreach (KeyValuePair<uint, ISmoother> propertySmoother in m_propertySmoothers)
            {
                // The before value comes from the saved prediction, the after value from the
                // entity properties the simulation may have changed.
                ksMultiType beforeValue = m_predictedServerProperties[propertySmoother.Key];
                ksMultiType afterValue = m_entity.Properties[propertySmoother.Key];
                propertySmoother.Value.ExtrapolatePrediction(beforeValue, afterValue, frame.UnscaledDeltaTime, m_latency, m_config.ConvergeMultiplier);
            }
        }

        /// <summary>
        /// Compares the server change rates with the entity's current change rates.
        /// </summary>
        /// <param name="state">Server state</param>
        /// <param name="properties">Server properties</param>
        /// <returns></returns>
        private bool CompareChangeRates(ksReadOnlyTransformState state, Dictionary<uint, ksMultiType> properties)
        {
            // If no inputs have been processed by the server we don't have the full picture,
            // so we just snap to the server position.
            if (!m_entity.BaseRoom.InputAcknowledged || m_inputFrames.Count == 0)
            {
                // Without acknowledgement or stored inputs there is no client change rate to
                // compare, so no replay is requested and the plain prediction path runs.
                return false;
            }

            // Calculate change rates for each smoother and keep track if any of them fail
            bool exceedsTolerance = false;
            if (m_positionSmoother != null)
            {
                // Determine the velocity tolerance
                if (m_config.VelocityTolerance < 0 && m_autoVelocityTolerance < 0)
                {
                    // Cached after first use; 1.0 when no calculator is set.
                    m_autoVelocityTolerance = ConfigData.VelocityToleranceCalculator == null ? 1.0f : ConfigData.VelocityToleranceCalculator(m_entity);
                }
                // A negative VelocityTolerance selects the automatic value; the default 0 disables
                // the position comparison.
                float velocityTolerance = m_config.VelocityTolerance < 0 ? m_autoVelocityTolerance : m_config.VelocityTolerance;

                // Position smoothing
                if (velocityTolerance > 0)
                {
                    // The server rate is the step from the previous ServerValue over the server's
                    // delta. Example: (0,0,0) to (1,0,0) over 0.1 s gives (10,0,0); against a
                    // client rate of (8,0,0) the difference is 2, which exceeds a tolerance of 1.
                    m_positionSmoother.CalculateChangeRate(state.Position, m_time.ServerUnscaledDelta);
                    exceedsTolerance = exceedsTolerance || m_positionSmoother.CompareChangeRates() > velocityTolerance;
                }
            }
            // The angular comparison runs only for a positive AngularVelocityTolerance; the
            // default 0 turns it off.
            if (m_config.AngularVelocityTolerance > 0 && m_rotationSmoother != null)
            {
                // Rotation smoothing
                m_rotationSmoother.CalculateChangeRate(state.Rotation, m_time.ServerUnscaledDelta);
                exceedsTolerance = exceedsTolerance || m_rotationSmoother.CompareChangeRates() > m_config.AngularVelocityTolerance;
            }

            // Custom property smoothing
            foreach (KeyValuePair<uint, ISmoother> kv in m_propertySmoothers)
            {
                PropertyBehaviour behaviour;
                // Only properties with a positive Tolerance take part; others are never compared
                // and never force a replay.
                if (m_config.PredictedProperties.TryGetValue(kv.Key, out behaviour) && behaviour.Tolerance > 0)
                {
                    ksMultiType value;
                    if (properties != null && properties.TryGetValue(kv.Key, out value))
                    {
                        kv.Value.CalculateChangeRate(value, m_time.ServerUnscaledDelta);
                    }
                    else
                    {
                        // A property absent from the update is treated as unchanged, so its server
                        // change rate becomes zero.
                        kv.Value.Idle();
                    }
                    exceedsTolerance = exceedsTolerance || kv.Value.CompareChangeRates() > behaviour.Tolerance;
                }
            }

            // True if any compared channel differs by more than its tolerance.
            return exceedsTolerance;
        }

        /// <summary>
        /// Simulates the entity up to the client.
        /// </summary>
        /// <param name="state">Server state</param>
        private void ReplayInputs(ksReadOnlyTransformState state)
        {
            // New inputs are already in m_inputFrames and are simulated by the loop below, so
            // ClientUpdate must not process them again.
            m_newInputs.Clear();

            // Set the predicted transform without deltas
            m_predictedTransform.Position = state.Position;
            m_predictedTransform.Rotation = state.Rotation;
            m_predictedTransform.Scale = state.Scale;

            // Apply velocity for below simulation
            if (m_rigidBody != null)
            {
                // The body starts the replay with the server's measured change rates as its
                // velocities.
                if (m_positionSmoother != null)
                {
                    m_rigidBody.Velocity = m_positionSmoother.ServerChangeRate;
                }
                if (m_rotationSmoother != null)
                {
                    m_rigidBody.AngularVelocity = m_rotationSmoother.ServerChangeRate;
                }
            }
            else if (m_rigidBody2D != null)
            {
                if (m_positionSmoother != null)
                {
                    // 2D bodies take the XY of the position rate and the Z of the angular rate.
                    m_rigidBody2D.Velocity = m_positionSmoother.ServerChangeRate.XY;
                }
                if (m_rotationSmoother != null)
                {
                    m_rigidBody2D.AngularVelocity = m_rotationSmoother.ServerChangeRate.Z;
                }
            }

            // Reset the smoothing
            if (m_positionSmoother != null)
            {
                // ClearHistory sets each predicted value to the server value, so the AddPrediction
                // calls in the replay measure steps from the server state.
                m_positionSmoother.ClearHistory();
            }
            if (m_rotationSmoother != null)
            {
                m_rotationSmoother.ClearHistory();
            }
            if (m_scaleSmoother != null)
            {
                m_scaleSmoother.ClearHistory();
            }
            if (m_config.PositionResetCallback != null && m_positionSmoother != null)
            {
                // Reset callbacks receive the server state and server change rate before
                // re-simulation.
                m_config.PositionResetCallback(m_predictedTransform.Position, m_positionSmoother.ServerChangeRate);
            }
            if (m_config.RotationResetCallback != null && m_rotationSmoother != null)
            {
                m_config.RotationResetCallback(m_predictedTransform.Rotation, m_rotationSmoother.ServerChangeRate);
            }
            foreach (KeyValuePair<uint, ISmoother> kv in m_propertySmoothers)
            {
                // Entity properties are reset to server values so the replayed simulation starts
                // from them.
                m_entity.Properties[kv.Key] = kv.Value.GetServerValue();
                PropertyBehaviour behaviour;
                if (m_config.PredictedProperties.TryGetValue(kv.Key, out behaviour) && behaviour.OnReset != null)
                {
                    behaviour.OnReset(kv.Value.GetServerValue(), kv.Value.GetServerChangeRate());
                }
                kv.Value.ClearHistory();
            }

            // Simulate the entity over the simulated timeline
            foreach (InputFrame frame in m_inputFrames)
            {
                // Simulate client predition
                ksPredictorUtils.UpdateController(m_entity, m_predictedTransform, frame.UnscaledDeltaTime, frame.TimeScale, frame.Input);
                // Replays every stored input in order with its own time and time scale; each adds
                // one history frame, rebuilding the history that the next ServerUpdate trims.
                ksPredictorUtils.ApplyRigidBodyMotion(m_entity, m_predictedTransform, frame.UnscaledDeltaTime * frame.TimeScale, m_config.SlideParams);

                // Add history frame to smoothing
                AddHistoryFrame(frame.UnscaledDeltaTime);
            }
        }

        /// <summary>
        /// Adds the predicted transform and properties as one history frame to every smoother.
        /// </summary>
        private void AddHistoryFrame(float unscaledDeltaTime)
        {
            // Called after each simulated input; AddPrediction measures each step against the
            // smoother's running predicted value.
            if (m_positionSmoother != null)
            {
                m_positionSmoother.AddPrediction(m_predictedTransform.Position, unscaledDeltaTime);
            }
            if (m_rotationSmoother != null)
            {
                m_rotationSmoother.AddPrediction(m_predictedTransform.Rotation, unscaledDeltaTime);
            }
            if (m_scaleSmoother != null)
            {
                m_scaleSmoother.AddPrediction(m_predictedTransform.Scale, unscaledDeltaTime);
            }
            foreach (KeyValuePair<uint, ISmoother> kv in m_propertySmoothers)
            {
                // Custom properties record the entity's current value, which the simulation may
                // have changed.
                kv.Value.AddPrediction(m_entity.Properties[kv.Key], unscaledDeltaTime);
            }
        }

        /// <summary>
        /// Yields the transform smoothers that exist, then every property smoother, in that order.
        /// </summary>
        private IEnumerable<ISmoother> IterateSmoothers()
        {
            if (m_positionSmoother != null)
            {
                yield return m_positionSmoother;
            }
            if (m_rotationSmoother != null)
            {
                yield return m_rotationSmoother;
            }
            if (m_scaleSmoother != null)
            {
                yield return m_scaleSmoother;
            }
            foreach (KeyValuePair<uint, ISmoother> propertySmoother in m_propertySmoothers)
            {
                yield return propertySmoother.Value;
            }
        }
        #endregion

        #region Private member variables
        /// <summary>
        /// Transform the inputs are simulated on; ClientUpdate renders it directly for client-only
        /// channels.
        /// </summary>
        private ksTransformState m_predictedTransform = new ksTransformState();
        /// <summary>
        /// Pending teleport target, applied and cleared by the next ClientUpdate.
        /// </summary>
        private ksTransformState m_teleportState;
        /// <summary>
        /// Inputs whose time the server has not yet covered, oldest first; ServerUpdate drops or
        /// shortens frames at the front.
        /// </summary>
        private ksLinkedList<InputFrame> m_inputFrames = new ksLinkedList<InputFrame>();
        /// <summary>
        /// Inputs queued by InputUpdate but not yet simulated by ProcessInput.
        /// </summary>
        private List<InputFrame> m_newInputs = new List<InputFrame>();
        private ksBaseEntity m_entity;

        private ksIRigidBody m_rigidBody;
        private ksIRigidBody2D m_rigidBody2D;
        private bool m_isKinematic;

        private ksClientTime m_time;
        /// <summary>
        /// Total unscaled time of stored inputs, in seconds.
        /// </summary>
        private float m_historyTime;
        /// <summary>
        /// Latest latency estimate in seconds.
        /// </summary>
        private float m_latency;

        /// <summary>
        /// Negative means not computed yet; filled from the static calculators on first need.
        /// </summary>
        private float m_autoVelocityTolerance = -1;
        private float m_autoTunnelDistance = -1;

        private Smoother<ksVector3, ksVector3, ThreeSpace> m_positionSmoother;
        private Smoother<ksQuaternion, ksVector3, RotationSpace> m_rotationSmoother;
        private Smoother<ksVector3, ksVector3, ThreeSpace> m_scaleSmoother;
        /// <summary>
        /// Property smoothers in the order their first server values arrived.
        /// </summary>
        private List<KeyValuePair<uint, ISmoother>> m_propertySmoothers = new List<KeyValuePair<uint, ISmoother>>();
        /// <summary>
        /// Configured ids still waiting for a first server value; null when none are configured.
        /// </summary>
        private List<uint> m_missingProperties;
        /// <summary>
        /// CLIENT-type ids whose rendered value is taken from the entity; null until one arrives.
        /// </summary>
        private List<uint> m_fullClientProperties;
        
        /// <summary>
        /// Property values before the latest simulated input, keyed by id.
        /// </summary>
        private Dictionary<uint, ksMultiType> m_predictedServerProperties = new Dictionary<uint, ksMultiType>();

        // Filters for our move check sweeps.
        private static KinematicFilter m_kinematicFilter = new KinematicFilter();
        /// <summary>
        /// Static, so one instance of each filter serves every predictor.
        /// </summary>
        private static ksSimulationFilter m_simulationFilter = new ksSimulationFilter();
        #endregion

        #region Smoothing types
        /// <summary>
        /// Implements per axis smoothing as a specialized case.
        /// </summary>
        /// <typeparam name="Vector"></typeparam>
        /// <typeparam name="Delta"></typeparam>
        /// <typeparam name="Space"></typeparam>
        private partial class Smoother<Vector, Delta, Space> : ISmoother where Space : ISpace<Vector, Delta>, new()
        {
            /// <summary>
            /// Last value the server sent; CalculateChangeRate reads it as the previous value, so
            /// it must be replaced only after that call.
            /// </summary>
            public Vector ServerValue
            {
                get
                {
                    return m_serverValue;
                }
                set
                {
                    m_serverValue = value;
                }
            }
            private Vector m_serverValue;

            public Delta ServerChangeRate
            {
                get
                {
                    return m_serverChangeRate;
                }
            }

            /// <summary>
            /// Rate of the newest history frame, or the server rate when there is no history, so
            /// the comparison is then against the server rate itself.
            /// </summary>
            public Delta ClientChangeRate
            {
                get
                {
                    if (m_history.Count == 0)
                    {
                        return m_serverChangeRate;
                    }

                    return m_history.Last.ChangeRate;
                }
            }

            /// <summary>
            /// Server value plus all history deltas; ServerUpdate may replace the position one with
            /// a swept position.
            /// </summary>
            public Vector PredictedServerValue 
            {
                get
                {
                    return m_predictedServerValue;
                }
                set
                {
                    m_predictedServerValue = value;
                }
            }
            private Vector m_predictedServerValue;
            /// <summary>
            /// Target that Interpolate moves the render value toward; set by ExtrapolatePrediction.
            /// </summary>
            private Vector m_extrapolatedPrediction;

            public Space VectorSpace
            {
                get
                {
                    return m_space;
                }
            }

            /// <summary>
            /// Created through new(), which the Space constraint requires of every space type.
            /// </summary>
            private Space m_space = new Space();

            /// <summary>
            /// One step of prediction: the change from the previous predicted value, and that
            /// change per second.
            /// </summary>
            private struct Frame
            {
                public Delta Delta;
                public Delta ChangeRate;

                public Frame(Delta delta, Delta changeRate)
                {
                    Delta = delta;
                    ChangeRate = changeRate;
                }
            }
            private Delta m_serverChangeRate;
            /// <summary>
            /// Oldest first; ServerUpdate trims from the front and AddPrediction appends.
            /// </summary>
            private ksLinkedList<Frame> m_history = new ksLinkedList<Frame>();

            /// <summary>
            /// Drops the oldest frame, whose step the server value now includes.
            /// </summary>
            public void Advance()
            {
                m_history.RemoveAt(0);
            }

            /// <summary>
            /// Forgets all local steps, so the predicted value is exactly the server value.
            /// </summary>
            public void ClearHistory()
            {
                m_history.Clear();
                m_predictedServerValue = m_serverValue;
            }

            public ksMultiType GetServerChangeRate()
            {
                // Wrapped with the Delta type so callers can unwrap it without knowing the generic
                // type.
                return new ksMultiType(m_serverChangeRate, typeof(Delta));
            }

            public ksMultiType GetServerValue()
            {
                return new ksMultiType(m_serverValue, typeof(Vector));
            }

            public void SetServerValue(ksMultiType value)
            {
                // Reads the wrapped value as this smoother's Vector type.
                m_serverValue = (Vector)value.GetValue(typeof(Vector));
            }

            /// <summary>
            /// Example: server 10 with history deltas 1, 2 and 0.5 gives a predicted value of 13.5.
            /// </summary>
            public void PredictServerValue()
            {
                m_predictedServerValue = m_serverValue;
                foreach (Frame frame in m_history)
                {
                    m_predictedServerValue = m_space.Add(m_predictedServerValue, frame.Delta);
                }
            }

            public ksMultiType GetPredictedServerValue()
            {
                return new ksMultiType(m_predictedServerValue, typeof(Vector));
            }

            public void Idle()
            {
                // Zero rate means no server change was seen this update.
                m_serverChangeRate = m_space.Zero;
            }
            public void CalculateChangeRate(ksMultiType nextValue, float deltaTime)
            {
                CalculateChangeRate((Vector)nextValue.GetValue(typeof(Vector)), deltaTime);
            }

            public void AddPrediction(ksMultiType value, float deltaTime)
            {
                AddPrediction((Vector)value.GetValue(typeof(Vector)), deltaTime);
            }

            public void AddPrediction(Vector value, float deltaTime)
            {
                // The delta is taken against the running predicted value, which then moves to
                // value. Example: predicted 13.5, value 14, deltaTime 0.05 gives delta 0.5 and
                // rate 10.
                Delta delta = m_space.Subtract(value, m_predictedServerValue);
                m_predictedServerValue = value;
                m_history.Add(new Frame(delta, m_space.Multiply(delta, 1.0f / deltaTime)));
            }

            public void ExtrapolatePrediction(ksMultiType startValue, ksMultiType controllerValue, float deltaTime, float latency, float convergeMultiplier)
            {
                Vector start = (Vector)startValue.GetValue(typeof(Vector));
                Vector extrapolation = (Vector)controllerValue.GetValue(typeof(Vector));
                ExtrapolatePrediction(start, extrapolation, deltaTime, latency, convergeMultiplier);
            }

            public ksMultiType Interpolate(ksMultiType clientValue, float deltaTime, float latency, float convergeMultiplier)
            {
                Vector client = (Vector)clientValue.GetValue(typeof(Vector));
                return new ksMultiType(Interpolate(client, deltaTime, latency, convergeMultiplier), typeof(Vector));
            }

            public Vector Interpolate(Vector clientValue, float deltaTime, float latency, float convergeMultiplier)
            {
                // Fraction of the gap closed this frame: deltaTime over latency times (1 +
                // convergeMultiplier), capped at 1. A zero or negative latency, or a multiplier of
                // exactly -1, closes it fully. Example: 0.016 / (0.08 * 1.05) is about 0.19.
                float interpolationRatio = latency <= 0 || convergeMultiplier == -1.0f ? 1.0f : deltaTime / (latency * (1.0f + convergeMultiplier));
                interpolationRatio = Math.Min(1, interpolationRatio);
                // Gap from the client value to the extrapolated prediction.
                Delta delta = m_space.Subtract(m_extrapolatedPrediction, clientValue);
                return m_space.Add(clientValue, m_space.Multiply(delta, interpolationRatio));
            }

            public void ZeroFillHistory(int num)
            {
                // Zero frames add nothing to the predicted value and carry a zero rate.
                Frame zeroFrame = new Frame(m_space.Zero, m_space.Zero);
                for (int i = 0; i < num; i++)
                {
                    m_history.Add(zeroFrame);
                }
            }

            /// <summary>
            /// The server has processed the part t of the oldest input frame, so that part of its
            /// delta leaves the history.
            /// </summary>
            public void Advance(float t)
            {
                // Example: delta 0.4 with t 0.25 becomes 0.3; the frame's change rate is left as
                // it was.
                Frame first = m_history[0];
                first.Delta = m_space.Multiply(first.Delta, 1.0f - t);
                m_history[0] = first;
            }

            /// <summary>
            /// The server's change rate is the step from the last server value to the next one.
            /// </summary>
            public void CalculateChangeRate(Vector nextValue, float deltaTime)
            {
                // Example: previous value 2, next value 3 over 0.1 s gives a rate of 10.
                m_serverChangeRate = m_space.Multiply(m_space.Subtract(nextValue, m_serverValue), 1.0f / deltaTime);
            }

            /// <summary>
            /// Returns how far the server's change rate is from the client's predicted change rate.
            /// </summary>
            public float CompareChangeRates()
            {
                // Magnitude of the server rate minus the client rate, built with AddDeltas and a
                // -1 scale. Example: server (10,0,0), client (8,0,0) gives 2.
                return m_space.Magnitude(m_space.AddDeltas(ServerChangeRate, m_space.Multiply(ClientChangeRate, -1.0f)));
            }

            /// <summary>
            /// Carries the step that the input made from start forward by the converge time, giving
            /// the value that Interpolate moves the client value towards.
            /// </summary>
            public void ExtrapolatePrediction(Vector startValue, Vector controllerValue, float deltaTime, float latency, float convergeMultiplier)
            {
                // Example: start 0, controller value 0.1, deltaTime 0.05 gives rate 2; latency
                // 0.08 and multiplier 0.05 move the target 0.008 further, to 0.108.
                Delta changeRate = m_space.Multiply(m_space.Subtract(controllerValue, startValue), 1.0f / deltaTime);
                m_extrapolatedPrediction = m_space.Add(controllerValue, m_space.Multiply(changeRate, latency * convergeMultiplier));
            }
        }
        #endregion

        #region Helper classes
        /// <summary>
        /// One stored local input with the unscaled time it covers and the time scale active then;
        /// ServerUpdate may shorten UnscaledDeltaTime.
        /// </summary>
        private struct InputFrame
        {
            public ksInput Input;
            public float UnscaledDeltaTime;
            public float TimeScale;

            public InputFrame(ksInput input, float unscaledDeltaTime, float timeScale)
            {
                Input = input;
                UnscaledDeltaTime = unscaledDeltaTime;
                TimeScale = timeScale;
            }
        }

        /// <summary>
        /// Contains default predictor settings.
        /// </summary>
        public class ConfigData
        {
            /// <summary>
            /// Returns a per-entity value, used when the matching tolerance or distance is
            /// negative.
            /// </summary>
            public delegate float ToleranceCalculator(ksBaseEntity entity);
            /// <summary>
            /// Static, so shared by all configs; when unset the automatic value is 1.0.
            /// </summary>
            public static ToleranceCalculator VelocityToleranceCalculator;
            public static ToleranceCalculator TunnelDistanceCalculator;

            /// <summary>
            /// Stretches convergence and extrapolation: at 0.05 render values close the gap over
            /// latency times 1.05, and -1 makes Interpolate close it at once.
            /// </summary>
            public float ConvergeMultiplier = 0.05f;
            /// <summary>
            /// Largest per-frame and per-input delta, in seconds.
            /// </summary>
            public float MaxDeltaTime = 0.05f;
            /// <summary>
            /// Latency in seconds used when the room reports none.
            /// </summary>
            public float DefaultLatency = 0.08f;

            /// <summary>
            /// Holds the sweep settings exposed by the properties below; MoveCheck fills the query
            /// fields on it per call.
            /// </summary>
            private ksSweepSlideParams m_slideParams = new ksSweepSlideParams();
            /// <summary>
            /// A client-only channel gets no smoother and no server correction.
            /// </summary>
            public bool UseClientOnlyPosition = false;
            public bool UseClientOnlyRotation = false;
            public bool UseClientOnlyScale = false;

            /// <summary>
            /// 0 disables the position rate check; a negative value uses
            /// VelocityToleranceCalculator.
            /// </summary>
            public float VelocityTolerance = 0;
            private ResetPropertyCallback m_positionResetCallback;
            /// <summary>
            /// Only a positive value enables the rotation rate check.
            /// </summary>
            public float AngularVelocityTolerance = 0;
            private ResetPropertyCallback m_rotationResetCallback;

            /// <summary>
            /// Gets a static ConfigData containing the library default settings.
            /// </summary>
            public static ConfigData Default
            {
                get
                {
                    return m_default;
                }
            }
            /// <summary>
            /// One shared instance; predictors left on defaults all use it.
            /// </summary>
            private static ConfigData m_default = new ConfigData();

            internal ksSweepSlideParams SlideParams
            {
                get
                {
                    return m_slideParams;
                }
            }

            public int SweepAndSlideIterations
            {
                get
                {
                    return m_slideParams.MaxIterations;
                }
                set
                {
                    m_slideParams.MaxIterations = value;
                }
            }

            public float MaxSlideAngle
            {
                get
                {
                    return m_slideParams.MaxSlideAngle;
                }
                set
                {
                    m_slideParams.MaxSlideAngle = value;
                }
            }

            public float MaxTotalSlideAngle
            {
                get
                {
                    return m_slideParams.MaxTotalSlideAngle;
                }
                set
                {
                    m_slideParams.MaxTotalSlideAngle = value;
                }
            }

            /// <summary>
            /// Also passed to Depenetrate in MoveCheck for the recovery step.
            /// </summary>
            public float SeparationOffset
            {
                get
                {
                    return m_slideParams.SeparationOffset;
                }
                set
                {
                    m_slideParams.SeparationOffset = value;
                }
            }

            /// <summary>
            /// Defaults to the static MoveCheck; null disables sweeping of both predicted and
            /// rendered positions.
            /// </summary>
            public MoveChecker MoveCheck = new MoveChecker(ksConvergingInputPredictor.MoveCheck);
            /// <summary>
            /// When false, kinematic entities are swept only with a custom QueryObject, even for
            /// render positions.
            /// </summary>
            public bool CheckKinematicDynamicCollisions = true;
            /// <summary>
            /// -1 uses TunnelDistanceCalculator (or 1.0); 0 sweeps only when the render step does
            /// not head toward the server.
            /// </summary>
            public float TunnelDistance = -1;

            public ResetPropertyCallback PositionResetCallback
            {
                get
                {
                    return m_positionResetCallback;
                }
                set
                {
                    m_positionResetCallback = value;
                }
            }

            public ResetPropertyCallback RotationResetCallback
            {
                get
                {
                    return m_rotationResetCallback;
                }
                set
                {
                    m_rotationResetCallback = value;
                }
            }

            private Dictionary<uint, PropertyBehaviour> m_predictedProperties = new Dictionary<uint, PropertyBehaviour>();
            /// <summary>
            /// Keyed by property id; Initialize reads it to list the ids to watch, so entries must
            /// be in place before the predictor is initialized.
            /// </summary>
            public Dictionary<uint, PropertyBehaviour> PredictedProperties
            {
                get
                {
                    return m_predictedProperties;
                }
                set
                {
                    m_predictedProperties = value;
                }
            }

            #region Obsolete
            [Obsolete("Use PredictedProperties[propertyId].Tolerance instead.")]
            public float GetPropertyChangeTolerance(uint propertyId)
            {
                // Returns 0 for any id; tolerance lives on PropertyBehaviour.
                return 0;
            }

            [Obsolete("Use PredictedProperties[propertyId] = new ksConvergingInputPredictor.PropertyBehaviour(behaviour, tolerance) instead.")]
            public void SetPropertyChangeTolerance(uint propertyId, float tolerance)
            {
            }

            [Obsolete("Use PredictedProperties[propertyId] = new ksConvergingInputPredictor.PropertyBehaviour(behaviour, tolerance, callback) instead.")]
            public void SetPropertyResetCallback(uint propertyId, ResetPropertyCallback callback)
            {
            }
            #endregion

            public ConfigData Clone()
            {
                // A new ConfigData gets its own sweep params and dictionary; only the four exposed
                // sweep settings are copied into the params.
                ConfigData clone = new ConfigData();
                clone.ConvergeMultiplier = ConvergeMultiplier;
                clone.MaxDeltaTime = MaxDeltaTime;
                clone.DefaultLatency = DefaultLatency;
                clone.UseClientOnlyPosition = UseClientOnlyPosition;
                clone.UseClientOnlyRotation = UseClientOnlyRotation;
                clone.UseClientOnlyScale = UseClientOnlyScale;
                clone.SweepAndSlideIterations = SweepAndSlideIterations;
                clone.MaxSlideAngle = MaxSlideAngle;
                clone.MaxTotalSlideAngle = MaxTotalSlideAngle;
                clone.SeparationOffset = SeparationOffset;
                clone.MoveCheck = MoveCheck;
                clone.CheckKinematicDynamicCollisions = CheckKinematicDynamicCollisions;
                clone.TunnelDistance = TunnelDistance;
                clone.VelocityTolerance = VelocityTolerance;
                clone.AngularVelocityTolerance = AngularVelocityTolerance;
                clone.PositionResetCallback = PositionResetCallback;
                clone.RotationResetCallback = RotationResetCallback;
                foreach (var kv in m_predictedProperties)
                {
                    // PropertyBehaviour is a struct, so each entry is copied; its reset delegate
                    // is still shared.
                    clone.PredictedProperties[kv.Key] = kv.Value;
                }
                return clone;
            }
        }

        /// <summary>
        /// Returns the position to use after moving from start toward target; isRenderPosition is
        /// true for render frames and false for predicted server positions.
        /// </summary>
        public delegate ksVector3 MoveChecker(ksBaseEntity entity, ksVector3 startPosition, ksVector3 targetPosition, bool isRenderPosition);

        /// <summary>
        /// Type picks the smoother, a positive Tolerance enables change-rate checks, and OnReset
        /// runs on each replay.
        /// </summary>
        public struct PropertyBehaviour
        {
            public ksPredictionBehaviour Type;
            public float Tolerance;
            public ResetPropertyCallback OnReset;

            public PropertyBehaviour(ksPredictionBehaviour type, float tolerance, ResetPropertyCallback resetCallback = null)
            {
                Type = type;
                Tolerance = tolerance;
                OnReset = resetCallback;
            }
        }

        /// <summary>
        /// Receives the server value and server change rate when a replay resets the channel.
        /// </summary>
        public delegate void ResetPropertyCallback(ksMultiType value, ksMultiType changeRate);

        /// <summary>
        /// Non-generic view of Smoother, so smoothers over different value types can share one list
        /// and exchange values as ksMultiType.
        /// </summary>
        private interface ISmoother
        {
            void Advance();
            void Advance(float t);

            void ClearHistory();
            
            ksMultiType GetServerChangeRate();
            ksMultiType GetServerValue();
            void SetServerValue(ksMultiType value);

            void PredictServerValue();
            ksMultiType GetPredictedServerValue();

            void Idle();

            void CalculateChangeRate(ksMultiType nextValue, float deltaTime);
            float CompareChangeRates();

            void AddPrediction(ksMultiType value, float deltaTime);
            void ExtrapolatePrediction(ksMultiType startValue, ksMultiType controllerValue, float deltaTime, float latency, float convergeMultiplier);
            ksMultiType Interpolate(ksMultiType clientValue, float deltaTime, float latency, float convergeMultiplier);

            void ZeroFillHistory(int num);
        }

        /// <summary>
        /// Filter for kinematic entities swept as themselves in MoveCheck; Predictor holds the
        /// predictor of the current call.
        /// </summary>
        private class KinematicFilter : ksSimulationFilter
        {
            public ksConvergingInputPredictor Predictor
            {
                get
                {
                    return m_predictor;
                }
                set
                {
                    m_predictor = value;
                }
            }
            private ksConvergingInputPredictor m_predictor;

            public override ksQueryHitTypes Filter(ksICollider queryCollider, ksICollider hitCollider, ksQueryResultTypes resultType, ksBaseQueryParams args)
            {
                // The hit collider's entity is cast to ksBaseEntity; dynamic here means it has
                // neither body type.
                ksBaseEntity entity = (ksBaseEntity)hitCollider.Entity;
                bool dynamic = entity.RigidBody == null && entity.RigidBody2D == null;

                // Apply the custom query object's filter first if it's applicable to this object.
                if (m_predictor != null && m_predictor.QueryObject != null)
                {
                    // If we should test this hit.
                    if (m_predictor.QueryObject is ksIEntity || m_predictor.QueryObject == queryCollider)
                    {
                        // Check if this it more kinematic or more dynamic based on settings.
                        if ((dynamic && (m_predictor.QueryFlags & ksQueryFlags.IsDynamic) != 0) || (!dynamic && (m_predictor.QueryFlags & ksQueryFlags.IsKinematic) != 0))
                        {
                            // Return result.
                            ksQueryHitTypes result = m_predictor.QueryFilter == null ? ksQueryHitTypes.TOUCH : m_predictor.QueryFilter.Filter(queryCollider, hitCollider, resultType, args);
                            // The custom filter's answer is returned for BLOCK, or for TOUCH
                            // unless NoAutoBlockFilter is in the predictor's flags; other answers
                            // fall through. Without a QueryFilter the answer is TOUCH.
                            if (result == ksQueryHitTypes.BLOCK || (result == ksQueryHitTypes.TOUCH && (m_predictor.QueryFlags & ksQueryFlags.NoAutoBlockFilter) == 0))
                            {
                                return result;
                            }
                        }
                    }
                }

                // Make sure that the object we are colliding with is dynamic.
                if (dynamic || (entity.RigidBody != null && entity.RigidBody.IsKinematic) || (entity.RigidBody2D != null && entity.RigidBody2D.IsKinematic))
                {
                    // Hits with no body or a kinematic body are ignored here, so only a
                    // non-kinematic rigid body reaches the base filter.
                    return ksQueryHitTypes.NONE;
                }

                // Handle regular simulation filtering.
                if (base.Filter(queryCollider, hitCollider, resultType, args) != ksQueryHitTypes.BLOCK)
                {
                    // Anything the simulation filter does not block is ignored, touches included.
                    return ksQueryHitTypes.NONE;
                }

                // Passes all checks.
                return ksQueryHitTypes.BLOCK;
            }
        }
        #endregion
    }
}
