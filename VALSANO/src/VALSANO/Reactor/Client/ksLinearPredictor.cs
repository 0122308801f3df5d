using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// A helper class for predictors that use a linear function to correct or interpolate values, such as position, rotation, scale, or the color of an entity or the speed of a player.
    /// </summary>
    public class ksLinearPredictor : ksIPredictor
    {
        #region ConfigData

        /// <summary>
        /// The configuration data for the linear predictor
        /// </summary>
        public class ConfigData
        {
            /// <summary>
            /// A read-only copy of the default settings
            /// </summary>
            public static ConfigData Default { get { return m_default; } }

            /// <summary>
            /// The correction rate, in meters/sec, used to interpolate the position if a predictor id is not specified in the dictionary. A value of zero will skip the interpolation.
            /// </summary>
            public float PositionCorrectionRate = 10.0f;

            /// <summary>
            /// The correction rate, in degrees/sec, used to interpolate the rotation if a predictor id is not specified in the dictionary. A value of zero will skip the interpolation.
            /// </summary>
            public float RotationCorrectionRate = 360.0f;

            /// <summary>
            /// The correction rate, in meters/sec, used to interpolate the scale if a predictor id is not specified in the dictionary. A value of zero will skip the interpolation.
            /// </summary>
            public float ScaleCorrectionRate = 10.0f;

            /// <summary>
            /// This dictionary allows you to specify how properties are smoothed out as they are updated from the server. Add your properties with a linear prediction type to the dictionay using the property ID as the key.
            /// </summary>
            public Dictionary<uint, PropertyBehaviour> PredictedProperties
            {
                // The setter stores the caller's dictionary by reference rather than copying it.
                get { return m_predictedProperties; }
                set { m_predictedProperties = value; }
            }

            private Dictionary<uint, PropertyBehaviour> m_predictedProperties = new Dictionary<uint, PropertyBehaviour>();

            /// <summary>
            /// Shared default. Mutating it changes the settings of every predictor configured with
            /// it.
            /// </summary>
            private static ConfigData m_default = new ConfigData();

            /// <summary>
            /// Deprecated - use PredictedProperties directly instead. Always returns 0.
            /// </summary>
            /// <param name="propertyId">The property id</param>
            /// <param name="defaultRate">Not used.</param>
            /// <returns>0</returns>
            [Obsolete("Use PredictedProperties[propertyId].CorrectionRate instead")]
            public float GetPropertyCorrectionRate(uint propertyId, float defaultRate)
            {
                return 0;
            }

            /// <summary>
            /// Deprecated - use PredictedProperties directly instead. Has no effect.
            /// </summary>
            /// <param name="propertyId">The property id</param>
            /// <param name="rate">Not used.</param>
            [Obsolete("Use PredictedProperties[propertyId] = new ksLinearPredictor.PropertyBehaviour(behaviour, rate) instead.")]
            public void SetPropertyCorrectionRate(uint propertyId, float rate)
            {
            }

            /// <summary>
            /// Create a deep copy of this config
            /// </summary>
            /// <returns>The same properties for correction rate, but independent of this one.</returns>
            public ConfigData Clone()
            {
                ConfigData copy = new ConfigData();
                copy.PositionCorrectionRate = this.PositionCorrectionRate;
                copy.RotationCorrectionRate = this.RotationCorrectionRate;
                copy.ScaleCorrectionRate = this.ScaleCorrectionRate;

                // Each PropertyBehaviour is a struct, so this loop copies the entries and the
                // clone's dictionary is independent of this one.
                foreach (var pair in m_predictedProperties)
                {
                    copy.PredictedProperties[pair.Key] = pair.Value;
                }

                return copy;
            }
        }
        #endregion

        #region Property Behaviour

        /// <summary>
        /// A struct containg the properties behaviour of a smoothed property, such as the reaction rate
        /// </summary>
        public struct PropertyBehaviour
        {
            /// <summary>
            /// The type of prediction behaviour used, such as linear float
            /// </summary>
            public ksPredictionBehaviour Type;

            /// <summary>
            /// The correction rate, which controls how fast the property corrects itself when the client's value doesn't match the server's
            /// </summary>
            public float CorrectionRate;

            /// <summary>
            /// Construct a new set of property behaviour for the linear predictor
            /// </summary>
            /// <param name="type">The prediction type of the smoothed property</param>
            /// <param name="correctionRate">The rate of correction in units per second</param>
            public PropertyBehaviour(ksPredictionBehaviour type, float correctionRate)
            {
                Type = type;
                CorrectionRate = correctionRate;
            }
        }

        #endregion

        #region Frame

        /// <summary>
        /// A frame of data from the server.
        /// </summary>
        private class Frame
        {
            /// <summary>
            /// The entity position from the server.
            /// </summary>
            public ksVector3 Position;

            /// <summary>
            /// The entity rotation from the server.
            /// </summary>
            public ksQuaternion Rotation;

            /// <summary>
            /// The entity scale from the server.
            /// </summary>
            public ksVector3 Scale;

            /// <summary>
            /// The properties from the server that need to be smoothed by the predictor, such as linear values.
            /// </summary>
            public Dictionary<uint, ksMultiType> Properties;

            /// <summary>
            /// The amount of time in seconds that has passed since the last frame
            /// </summary>
            public float DeltaTime;

            /// <summary>
            /// This frame's frame number
            /// </summary>
            public ulong Num;

            /// <summary>
            /// True if this was a teleport.
            /// </summary>
            public bool Teleport;

            /// <summary>
            /// True if the object doesn't move in this frame
            /// </summary>
            public bool Idle;

            /// <summary>
            /// The flags from the transform state that shows which properties were actually dirty. Used to determine which smoothers to flag as idle.
            /// </summary>
            public ksReadOnlyTransformState.DirtyFlag DirtyFlags;

            /// <summary>
            /// Set up the object pool
            /// </summary>
            static Frame()
            {
                // Raises the pool limit so that many queued frames can be returned for reuse
                // rather than dropped.
                ksObjectPool<Frame>.Instance.OverrideLimit = 10000;
            }

            /// <summary>
            /// With a null state, position, rotation, scale and dirty flags keep whatever values
            /// the pooled frame held before.
            /// </summary>
            public void Initialize(ksReadOnlyTransformState state, Dictionary<uint, ksMultiType> properties, float deltaTime, ulong num, bool teleport, bool idle)
            {
                if (state != null)
                {
                    Position = state.Position;
                    Rotation = state.Rotation;
                    Scale = state.Scale;
                    DirtyFlags = state.DirtyFlags;
                }

                Properties = properties;
                DeltaTime = deltaTime;
                Num = num;
                Teleport = teleport;
                Idle = idle;
            }

            public bool IsDirty(ksReadOnlyTransformState.DirtyFlag flag)
            {
                // True if any bit of the given flag is set.
                return (DirtyFlags & flag) != 0;
            }

            /// <summary>
            /// Return the object to the pool
            /// </summary>
            public void CleanUp()
            {
                ksObjectPool<Frame>.Instance.Return(this);
            }
        }
        #endregion

        #region Vector Spaces

        /// <summary>
        /// Smooths one value of type Vector toward the server. The target moves from the start
        /// value to the server value, and the displayed value adds an offset (correction direction
        /// times remaining distance) that shrinks over time at the correction rate.
        /// </summary>
        internal class Smoother<Vector, Delta, Space> : ISmoother
            where Space : ISpace<Vector, Delta>, new()
        {
            /// <summary>
            /// The latest value received from the server, which interpolation ends at.
            /// </summary>
            private Vector m_serverValue;               // From server - always linear
            /// <summary>
            /// The point reached between the start and the server value. Value adds the pending
            /// correction on top of it.
            /// </summary>
            private Vector m_target;                    // Either server or interpolated
            private Vector m_start;

            /// <summary>
            /// Filled by the space's GetCorrection, together with the distance, and only read while
            /// correcting.
            /// </summary>
            private Delta m_correctionDirection;        // From client to server
            private float m_correctionDistance;
            private bool m_correcting;
            /// <summary>
            /// Starts true so a new smoother does not interpolate before the first server change.
            /// </summary>
            private bool m_serverIdle = true;
            private bool m_clientIdle;
            private float m_correctionRate;

            private Space m_space = new Space();

            static Smoother()
            {
                // Raises the pool limit for each generic instantiation of this type, since the
                // static constructor runs once per closed type.
                ksObjectPool<Smoother<Vector, Delta, Space>>.Instance.OverrideLimit = 10000;
            }

            #region ISmoother Implementation

            /// <summary>
            /// Whether the predictor is correcting itself to the server
            /// </summary>
            public bool Correcting
            {
                get { return m_correcting; }
                set { m_correcting = value; }
            }

            /// <summary>
            /// Whether or not the server value changed since the last frame
            /// </summary>
            public bool ServerIdle { get { return m_serverIdle; } }

            /// <summary>
            /// True if there's nothing left to update
            /// </summary>
            public bool ClientIdle
            {
                get { return m_clientIdle; }
                set { m_clientIdle = value; }
            }

            /// <summary>
            /// Fetching from the pool may return a reused instance whose earlier fields are still
            /// set. Only the correction rate is reset here.
            /// </summary>
            public static Smoother<Vector, Delta, Space> Create(float correctionRate)
            {
                Smoother<Vector, Delta, Space> smoother = ksObjectPool<Smoother<Vector, Delta, Space>>.Instance.Fetch();
                smoother.Initialize(correctionRate);
                return smoother;
            }

            public void Initialize(float correctionRate)
            {
                m_correctionRate = correctionRate;
            }

            /// <summary>
            /// Clean up before returning to the pool
            /// </summary>
            public void CleanUp()
            {
                ksObjectPool<Smoother<Vector, Delta, Space>>.Instance.Return(this);
            }

            /// <summary>
            /// The value from the server
            /// </summary>
            public Vector ServerValue
            {
                get { return m_serverValue; }
                set { m_serverValue = value; }
            }

            /// <summary>
            /// The current value of this smoother
            /// </summary>
            public Vector Value
            {
                get
                {
                    // While correcting, the displayed value is shifted from the target by
                    // direction times remaining distance, so it closes on the target as the
                    // distance falls to zero.
                    return m_correcting ? m_space.Add(m_target, m_space.Multiply(m_correctionDirection, m_correctionDistance)) : m_target;
                }
            }

            public Space VectorSpace => m_space;

            public ksMultiType GetValue()
            {
                return new ksMultiType(Value, typeof(Vector));
            }

            /// <summary>
            /// Interpolate this value
            /// </summary>
            /// <param name="t">A value from 0 to 1 representing how far the target is along the path between the two values</param>
            public void Interpolate(float t)
            {
                // The space does the interpolation, so a range or sphere space can take the short
                // path. Advance can pass t above 1.
                m_target = m_space.Interpolate(m_start, m_serverValue, t);
            }

            /// <summary>
            /// Check if corrections need to be made and switch to correcting to the server's data
            /// </summary>
            /// <param name="value">The latest value from the client</param>
            public void CheckCorrection(ksMultiType value)
            {
                CheckCorrection((Vector)value.GetValue(typeof(Vector)));
            }

            /// <summary>
            /// Check if corrections are needed and start the correction in the direction of the server value
            /// </summary>
            /// <param name="clientValue">The latest value from the client</param>
            public void CheckCorrection(Vector clientValue)
            {
                // A correction that is already running and still being shown is not restarted.
                // Otherwise a new one begins only if the space reports a difference between the
                // client value and the target.
                if ((m_correcting && !m_clientIdle) || m_space.GetCorrection(clientValue, m_target, out m_correctionDirection, out m_correctionDistance) == false)
                {
                    return;
                }

                m_correcting = true;
            }

            /// <summary>
            /// Reduce the amount of correction left to do
            /// </summary>
            /// <param name="deltaTime">The amount of real time elapsed since the last frame. Used for the correction rate.</param>
            /// <returns>False when correcting is finished.</returns>
            public bool UpdateCorrection(float deltaTime)
            {
                // Example: a rate of 10 and a delta of 0.1 s take 1 unit off the remaining
                // distance. A zero rate never finishes a correction.
                m_correctionDistance -= m_correctionRate * deltaTime;

                // Reduce the correction each time
                if (m_correctionDistance <= 0)
                {
                    // The limit is now normal, so switch back to normal end state
                    m_correctionDistance = 0;
                    m_correcting = false;

                    return false;
                }

                return true;
            }

            /// <summary>
            /// Convert a value to the native type and set the last known server value to it. Used when not interpolation from frame to frame for scripting language.
            /// </summary>
            /// <param name="serverValue"></param>
            public void SetServerValue(ksMultiType serverValue)
            {
                SetServerValue((Vector)serverValue.GetValue(typeof(Vector)));
            }

            /// <summary>
            /// Set the last known server value. Used when not interpolation from frame to frame.
            /// </summary>
            /// <param name="serverValue"></param>
            public void SetServerValue(Vector serverValue)
            {
                // Puts start, target and server value at the same point and marks the server idle,
                // so nothing is interpolated until the next value arrives.
                m_serverIdle = true;
                m_serverValue = serverValue;
                m_target = serverValue;
                m_start = serverValue;
            }

            /// <summary>
            /// Set the next frame's value. Resets the server's last known value and interpolation, and starts correcting if needed.
            /// </summary>
            /// <param name="nextValue"></param>
            public void SetNextValue(ksMultiType nextValue, bool teleport)
            {
                SetNextValue((Vector)nextValue.GetValue(typeof(Vector)), teleport);
            }

            /// <summary>
            /// Set the next frame's value. Resets the server's last known value and interpolation, and starts correcting if needed.
            /// </summary>
            /// <param name="nextValue">The next frame's value from the server</param>
            /// <param name="teleport">Whether the next frame is a teleport or not</param>
            public void SetNextValue(Vector nextValue, bool teleport)
            {
                // A teleport jumps straight to the new value and drops any correction, so nothing
                // is smoothed across it.
                if (teleport)
                {
                    m_start = nextValue;
                    m_target = nextValue;
                    m_correcting = false;
                    m_serverIdle = true;
                    m_clientIdle = false;
                }
                else
                {
                    m_serverIdle = false;
                    m_clientIdle = false;
                    // The previous server value becomes the start of the next interpolation. This
                    // must come before m_serverValue is overwritten.
                    m_start = m_serverValue;
                    m_target = m_serverValue;
                }

                m_serverValue = nextValue;
            }

            public void Idle()
            {
                // Snaps the target to the last server value, ending the interpolation.
                m_start = m_serverValue;
                m_target = m_serverValue;
                m_serverIdle = true;
            }

            #endregion
        }

        internal interface ISmoother
        {
            bool Correcting { get; set; }
            bool ServerIdle { get; }
            bool ClientIdle { get; set; }
            void CleanUp();
            ksMultiType GetValue();
            void Interpolate(float t);
            void CheckCorrection(ksMultiType value);
            bool UpdateCorrection(float deltaTime);
            void SetServerValue(ksMultiType serverValue);
            void SetNextValue(ksMultiType nextValue, bool teleport);
            void Idle();
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Frames waiting until the time keeper's frame number reaches them, in the order they
        /// arrived.
        /// </summary>
        private Queue<Frame> m_frames = new Queue<Frame>();

        private ConfigData m_config;
        private ksTimeKeeper m_timeKeeper;
        private ksClientTime m_time;

        private ksIRigidBody m_rigidBody;
        private bool m_checkCorrections = true;
        private bool m_initialized;
        private bool m_idle;
        private bool m_idleCorrecting;
        private bool m_wasExtrapolating;

        /// <summary>
        /// Whether this linear predictor is currently held in the object pool.
        /// </summary>
        private bool m_isPooled;

        /// <summary>
        /// If true, the linear predictor will be returned to the pool when it is detached.
        /// This is set to true by Create(); predictors created with the new() operator are not pooled.
        /// </summary>
        private bool m_usePooling;

        // Either entity transforms, or values
        private List<ISmoother> m_smoothers = new List<ISmoother>();
        private List<KeyValuePair<uint, ISmoother>> m_propertySmoothers = new List<KeyValuePair<uint, ISmoother>>();
        private Smoother<ksVector3, ksVector3, ThreeSpace> m_positionSmoother;
        private Smoother<ksQuaternion, ksVector3, RotationSpace> m_rotationSmoother;
        private Smoother<ksVector3, ksVector3, ThreeSpace> m_scaleSmoother;

        /// <summary>
        /// The amont of time a step is taking
        /// </summary>
        private float m_interpolationTime;

        /// <summary>
        /// Create a linear predictor
        /// </summary>
        public ksLinearPredictor() { }

        public ConfigData Config
        {
            get
            {
                // Returns null while the shared default is in use, so callers can tell whether a
                // custom config was set.
                return m_config != ConfigData.Default ? m_config : null;
            }

            set
            {
                // Null reverts to the shared default rather than leaving no config.
                m_config = value == null ? ConfigData.Default : value;
            }
        }

        /// <summary>
        /// Always false for linear predictor
        /// </summary>
        public bool RequiresController
        {
            get { return false; }
        }

        /// <summary>
        /// Pooled predictors go back to the pool on Detached. Ones made with new never do.
        /// </summary>
        public static ksLinearPredictor Create()
        {
            ksLinearPredictor sourceObject = ksObjectPool<ksLinearPredictor>.Instance.Fetch();
            sourceObject.m_isPooled = false;
            sourceObject.m_usePooling = true;
            return sourceObject;
        }
        #endregion

        #region IPredictor Implementation

        /// <summary>
        /// Initialize this predictor from the parent. Only those classes in the same namespace can call.
        /// </summary>
        public bool Initialize(ksBaseRoom room, ksBaseEntity entity, ksBasePlayer player)
        {
            // A predictor returned to the pool must not be reused until Create fetches it again.
            if (m_isPooled)
            {
                ksLog.Error(this, "You tried to reassign a linear predictor that is in an object pool. Use ksLinearPredictor.Create() to create a new predictor, or ksObjectPool<ksLinearPredictor>.Instance.OverrideLimit = 0 to disable linear predictor pooling.");
                return false;
            }

            // m_timeKeeper is set only while attached, so a non-null value means the predictor is
            // already in use.
            if (m_timeKeeper != null)
            {
                ksLog.Error(this, "You tried to assign a linear predictor that was already assigned. Use ksLinearPredictor.Create() to create a new linear predictor instead.");
                return false;
            }

            // Prediction depends on the time keeper's frame numbers and offsets, so initialization
            // fails without one.
            m_timeKeeper = room.GetTimeAdjuster<ksTimeKeeper>();

            if (m_timeKeeper == null)
            {
                // Static flag, so this error is logged once per process rather than once per
                // entity.
                if (!m_loggedMissingTimekeeper)
                {
                    m_loggedMissingTimekeeper = true;
                    ksLog.Error(this, "The linear predictor cannot be used without a ksTimeKeeper, but none was found.");
                }

                return false;
            }

            m_time = room.Time;

            if (m_config == null)
            {
                m_config = ConfigData.Default;
            }

            // The transform smoothers exist only for entities. Their order in m_smoothers has no
            // special meaning, but ClientUpdate assumes they are non-null whenever state is given.
            if (entity != null)
            {
                m_positionSmoother = Smoother<ksVector3, ksVector3, ThreeSpace>.Create(m_config.PositionCorrectionRate);
                m_rotationSmoother = Smoother<ksQuaternion, ksVector3, RotationSpace>.Create(m_config.RotationCorrectionRate);
                m_scaleSmoother = Smoother<ksVector3, ksVector3, ThreeSpace>.Create(m_config.ScaleCorrectionRate);

                m_smoothers.Add(m_positionSmoother);
                m_smoothers.Add(m_rotationSmoother);
                m_smoothers.Add(m_scaleSmoother);

                m_rigidBody = entity.RigidBody;
            }

            // Smoothers for properties are created later, in ServerUpdate, once a value for each
            // property has been received.
            if (m_config.PredictedProperties.Count > 0)
            {
                m_missingProperties = new List<uint>();
                foreach (uint key in m_config.PredictedProperties.Keys)
                {
                    m_missingProperties.Add(key);
                }
            }

            return true;
        }

        #endregion

        #region State

        /// <summary>
        /// Called when this predictor is re-enabled after being disabled. Only those classes in the same namespace can call.
        /// </summary>
        public void Enabled()
        {
            // Clearing m_initialized makes the next server update reset the smoothers instead of
            // queuing a frame after the gap.
            m_initialized = false;
            m_checkCorrections = true;
            m_idle = false;
            m_idleCorrecting = false;
            m_wasExtrapolating = false;
            m_interpolationTime = 0;
        }

        /// <summary>
        /// Called when this predictor is temporarily disabled. Only those classes in the same namespace can call.
        /// </summary>
        public void Disabled()
        {
            // Clean up the frames
            if (!ksObjectPool<Frame>.Instance.IsFull)
            {
                foreach (Frame frame in m_frames)
                {
                    frame.CleanUp();
                }
            }

            m_frames.Clear();
        }

        /// <summary>
        /// Called when this predictor is permanantly removed from a parent. Must be able to initialize again with another parent. Only those classes in the same namespace can call.
        /// </summary>
        public void Detached()
        {
            // Only the ThreeSpace pool limit is checked, but every smoother is returned, whatever
            // its type.
            if (ksObjectPool<Smoother<ksVector3, ksVector3, ThreeSpace>>.Instance.Limit != 0)
            {
                for (int i = 0; i < m_smoothers.Count; i++)
                {
                    m_smoothers[i].CleanUp();
                }
            }

            m_propertySmoothers.Clear();
            m_smoothers.Clear();

            m_positionSmoother = null;
            m_rotationSmoother = null;
            m_scaleSmoother = null;
            m_timeKeeper = null;
            m_time = null;

            m_rigidBody = null;
            m_missingProperties = null;

            // Returns itself to the pool only when it came from Create, the pool has room, and it
            // is not already there, so no instance is pooled twice.
            if (!ksObjectPool<ksLinearPredictor>.Instance.IsFull && m_usePooling && !m_isPooled)
            {
                m_config = null;
                m_isPooled = true;
                ksObjectPool<ksLinearPredictor>.Instance.Return(this);
            }
        }

        /// <summary>
        /// Returns whether or not the property ID is a smoothed property
        /// </summary>
        /// <param name="propertyId"></param>
        /// <returns></returns>
        public bool IsPredictedProperty(uint propertyId)
        {
            PropertyBehaviour behaviour;
            // An entry whose type is NONE does not count as predicted.
            return m_config.PredictedProperties.TryGetValue(propertyId, out behaviour) && behaviour.Type.Type != ksPredictionBehaviour.Types.NONE;
        }
        #endregion

        #region Smoothing

        /// <summary>
        /// Create a smoother for a predicted property
        /// </summary>
        private ISmoother CreateSmoother(PropertyBehaviour behaviour)
        {
            // A correction rate of zero or less falls back to the config: position rate for linear
            // kinds, rotation rate for spherical and quaternion kinds.
            switch (behaviour.Type.Type)
            {
                case ksPredictionBehaviour.Types.LINEAR_FLOAT:
                    return Smoother<float, float, OneSpace>.Create(behaviour.CorrectionRate > 0 ? behaviour.CorrectionRate : m_config.PositionCorrectionRate);

                case ksPredictionBehaviour.Types.LINEAR_VECTOR2:
                    return Smoother<ksVector2, ksVector2, TwoSpace>.Create(behaviour.CorrectionRate > 0 ? behaviour.CorrectionRate : m_config.PositionCorrectionRate);

                case ksPredictionBehaviour.Types.LINEAR_VECTOR3:
                    return Smoother<ksVector3, ksVector3, ThreeSpace>.Create(behaviour.CorrectionRate > 0 ? behaviour.CorrectionRate : m_config.PositionCorrectionRate);

                case ksPredictionBehaviour.Types.LINEAR_COLOR:
                    return Smoother<ksColor, ksColor, ColorSpace>.Create(behaviour.CorrectionRate > 0 ? behaviour.CorrectionRate : m_config.PositionCorrectionRate);

                case ksPredictionBehaviour.Types.WRAP_FLOAT:
                    // With no rate given, a wrap value corrects one full range per second.
                    // Example: a range of 0 to 360 gives 360 per second.
                    Smoother<float, float, RangeSpace> smoother = Smoother<float, float, RangeSpace>.Create(behaviour.CorrectionRate > 0 ? behaviour.CorrectionRate : Math.Abs(behaviour.Type.Max - behaviour.Type.Min));
                    smoother.VectorSpace.SetRange(behaviour.Type.Min, behaviour.Type.Max);
                    return smoother;

                case ksPredictionBehaviour.Types.SPHERICAL_VECTOR2:
                    return Smoother<ksVector2, ksVector2, CircleSpace>.Create(behaviour.CorrectionRate > 0 ? behaviour.CorrectionRate : m_config.RotationCorrectionRate);

                case ksPredictionBehaviour.Types.SPHERICAL_VECTOR3:
                    return Smoother<ksVector3, SphereSpace.Delta, SphereSpace>.Create(behaviour.CorrectionRate > 0 ? behaviour.CorrectionRate : m_config.RotationCorrectionRate);

                case ksPredictionBehaviour.Types.QUATERNION:
                    return Smoother<ksQuaternion, ksVector3, RotationSpace>.Create(behaviour.CorrectionRate > 0 ? behaviour.CorrectionRate : m_config.RotationCorrectionRate);

                default:
                    // An unsupported type gets no smoother, and ServerUpdate then drops the
                    // property.
                    return null;
            }
        }
        #endregion

        /// <summary>
        /// Update this predictor with the server's value
        /// </summary>
        /// <param name="state">The server's latest value for the entity's transform</param>
        /// <param name="properties">The server's latest value for the entity's properties. Null if teleport or missing from this frame.</param>
        /// <param name="teleport">True if this update is a teleport. The client should not attempt to smooth position updates over this one.</param>
        /// <param name="idle">True if this entity did not move during this frame.</param>
        /// <returns>Always false.</returns>
        public bool ServerUpdate(ksReadOnlyTransformState state, Dictionary<uint, ksMultiType> properties, bool teleport, bool idle)
        {
            // Any moving frame cancels idle and idle correction at once, before it is queued.
            if (!idle)
            {
                m_idle = false;
                m_idleCorrecting = false;
            }

            // Wait for an update that contains the property we need
            if (m_missingProperties != null && properties != null)
            {
                // Iterates backward so RemoveAt does not skip entries. A property is removed once
                // seen, even if no smoother could be made for it.
                for (int i = m_missingProperties.Count - 1; i >= 0; --i)
                {
                    ksMultiType value;
                    uint key = m_missingProperties[i];

                    if (properties.TryGetValue(key, out value))
                    {
                        PropertyBehaviour behaviour;
                        if (m_config.PredictedProperties.TryGetValue(key, out behaviour))
                        {
                            ISmoother smoother = CreateSmoother(behaviour);
                            if (smoother != null)
                            {
                                m_smoothers.Add(smoother);
                                m_propertySmoothers.Add(new KeyValuePair<uint, ISmoother>(key, smoother));
                                smoother.SetServerValue(value);
                            }
                        }
                        m_missingProperties.RemoveAt(i);
                    }
                }
            }

            // Set default values
            if (!m_initialized)
            {
                // The first update sets the smoothers directly and is not queued, so interpolation
                // starts from known values.
                m_initialized = true;

                if (m_positionSmoother != null)
                {
                    m_positionSmoother.SetServerValue(GetCenterOfMassPosition(state));
                    m_rotationSmoother.SetServerValue(state.Rotation);
                    m_scaleSmoother.SetServerValue(state.Scale);
                }

                if (teleport)
                {
                    // After an initial teleport the first client update skips the correction
                    // check, and any correction already set is dropped.
                    m_checkCorrections = false;

                    for (int i = 0; i < m_smoothers.Count; i++)
                    {
                        m_smoothers[i].Correcting = false;
                    }
                }
            }

            // Queue the frame once initialized
            else
            {
                // Frames are stamped with the client's current frame number and delta. Advance
                // applies them once the time keeper's frame number reaches that number.
                Frame frame = ksObjectPool<Frame>.Instance.Fetch();
                frame.Initialize(state, properties, m_time.ServerUnscaledDelta, m_time.Frame, teleport, idle);
                m_frames.Enqueue(frame);
            }

            return false;
        }

        /// <summary>
        /// Update this predictor with the value that should be presented this frame locally
        /// </summary>
        /// <param name="state">The client's current position, rotation, and scale values.</param>
        /// <param name="properties">The client's current position values and ouput for the predicted properties.</param>
        /// <returns>True if this entity is still moving, false if it can be disabled.</returns>
        public bool ClientUpdate(ksTransformState state, Dictionary<uint, ksMultiType> properties)
        {
            // Nothing to do yet
            if (!m_initialized)
            {
                return false;
            }

            // If we we just received a frame, we need to check if there are corrections based on where the client want to go vs the server is 
            if (m_checkCorrections)
            {
                // The check runs only once after initialization, comparing the client's current
                // state with the server values.
                m_checkCorrections = false;

                if (m_positionSmoother != null)
                {
                    m_positionSmoother.CheckCorrection(GetCenterOfMassPosition(state));
                    m_rotationSmoother.CheckCorrection(state.Rotation);
                    m_scaleSmoother.CheckCorrection(state.Scale);
                }

                if (properties != null)
                {
                    for (int i = 0; i < m_propertySmoothers.Count; i++)
                    {
                        var pair = m_propertySmoothers[i];
                        ksMultiType clientValue;
                        if (properties.TryGetValue(pair.Key, out clientValue))
                        {
                            pair.Value.CheckCorrection(clientValue);
                        }
                    }
                }
            }

            // Perform the idle correction separately so we don't need to update the smoothers later
            if (m_idleCorrecting)
            {
                // Check if all smoothers are done correcting
                m_idleCorrecting = false;

                for (int i = 0; i < m_smoothers.Count; i++)
                {
                    var smoother = m_smoothers[i];
                    // Every correcting smoother is advanced. Idle correction keeps going while any
                    // of them still has distance left.
                    if (smoother.Correcting && smoother.UpdateCorrection(m_time.UnscaledDelta))
                    {
                        m_idleCorrecting = true;
                    }
                }

                m_idle = !m_idleCorrecting;
            }
            else
            {
                // It's time to start a new interpolation cycle
                if (m_wasExtrapolating && m_frames.Count > 0)
                {
                    // If the last advance didn't result in a teleport, advance the smoothers to their new values
                    if (!Advance(m_timeKeeper.LastFrameNum, m_timeKeeper.LastTimeOffset))
                    {
                        if (m_positionSmoother != null)
                        {
                            m_positionSmoother.CheckCorrection(GetCenterOfMassPosition(state));
                            m_rotationSmoother.CheckCorrection(state.Rotation);
                            m_scaleSmoother.CheckCorrection(state.Scale);
                        }

                        if (properties != null)
                        {
                            for (int i = 0; i < m_propertySmoothers.Count; i++)
                            {
                                var propPair = m_propertySmoothers[i];

                                ksMultiType clientValue;
                                if (properties.TryGetValue(propPair.Key, out clientValue))
                                {
                                    propPair.Value.CheckCorrection(clientValue);
                                }
                            }
                        }
                    }
                }

                // Do the advancing and interpolating that needs to be done on time
                Advance(m_timeKeeper.FrameNum, m_timeKeeper.TimeOffset);
                // Read after Advance so the next call can tell if extrapolation was in progress
                // during this one.
                m_wasExtrapolating = m_timeKeeper.Extrapolating;

                // If we don't currently have an active frame to show, start correcting if possible
                if (m_idle)
                {
                    for (int i = 0; i < m_smoothers.Count; i++)
                    {
                        // The first smoother still correcting moves the predictor from idle to
                        // idle correcting, so its corrections continue next frame.
                        if (m_idle && m_smoothers[i].Correcting)
                        {
                            m_idleCorrecting = true;
                            m_idle = false;
                            break;
                        }
                    }
                }

                // Update the corrections accordingly
                for (int i = 0; i < m_smoothers.Count; i++)
                {
                    ISmoother smoother = m_smoothers[i];
                    if (smoother.Correcting)
                    {
                        smoother.UpdateCorrection(m_time.UnscaledDelta);
                    }
                }
            }

            // Assign the values to the properties out variable
            if (properties != null)
            {
                for (int i = 0; i < m_propertySmoothers.Count; i++)
                {
                    var pair = m_propertySmoothers[i];
                    properties[pair.Key] = pair.Value.GetValue();
                }
            }

            // Assign the values to the transform input variable
            if (state != null)
            {
                // Assumes the transform smoothers exist whenever state is non-null. A smoother
                // already marked client idle leaves the state untouched.
                if (m_positionSmoother.ClientIdle == false)
                {
                    state.Position = m_positionSmoother.Value;
                    m_positionSmoother.ClientIdle = m_positionSmoother.ServerIdle && !m_positionSmoother.Correcting;
                }

                if (m_rotationSmoother.ClientIdle == false)
                {
                    state.Rotation = m_rotationSmoother.Value;
                    m_rotationSmoother.ClientIdle = m_rotationSmoother.ServerIdle && !m_rotationSmoother.Correcting;
                }

                if (m_scaleSmoother.ClientIdle == false)
                {
                    state.Scale = m_scaleSmoother.Value;
                    m_scaleSmoother.ClientIdle = m_scaleSmoother.ServerIdle && !m_scaleSmoother.Correcting;
                }

                // If this entity has a center of mass away from the server pivot, adjust its position accordingly
                if (m_rigidBody != null && !m_rigidBody.IsKinematic && m_rigidBody.CenterOfMass != ksVector3.Zero)
                {
                    // The smoother tracks the center of mass, so the pivot is recovered by
                    // subtracting the rotated, scaled offset. This is the inverse of
                    // GetCenterOfMassPosition.
                    state.Position = m_positionSmoother.Value - (state.Rotation * ksVector3.Scale(m_rigidBody.CenterOfMass, state.Scale));
                }
            }

            // Return if this predictor is done predicting yet
            return !m_idle;
        }

        /// <summary>
        /// Apply state from local input. Not used by the linear predictor.
        /// </summary>
        /// <param name="input">Input state</param>
        public void InputUpdate(ksInput input)
        {
        }

        /// <summary>
        /// Advance the smoothers
        /// </summary>
        /// <param name="frameNum">The current frame number</param>
        /// <param name="time">Time elapsed since the current frame, used to compute the progress towards the next frame</param>
        /// <returns>True if a teleport occured</returns>
        private bool Advance(ulong frameNum, float time)
        {
            bool teleport = false;

            // Applies every queued frame up to frameNum in order. Later frames overwrite the
            // values from earlier ones.
            while (m_frames.Count > 0 && m_frames.Peek().Num <= frameNum)
            {
                Frame frame = m_frames.Dequeue();

                if (frame.Teleport)
                {
                    teleport = true;
                    // A negative time turns off interpolation below until a later frame sets a
                    // positive time.
                    m_interpolationTime = -1;
                }
                else
                {
                    m_interpolationTime = frame.DeltaTime;
                }

                if (frame.Idle)
                {
                    // The predictor becomes idle only if this idle frame was the last one queued.
                    m_idle = (m_frames.Count == 0);

                    for (int i = 0; i < m_smoothers.Count; i++)
                    {
                        var smoother = m_smoothers[i];
                        if (!smoother.ServerIdle)
                        {
                            smoother.Idle();
                        }
                    }

                    frame.CleanUp();
                }
                else
                {
                    m_idle = false;

                    if (m_positionSmoother != null)
                    {
                        // Update the value
                        if (frame.IsDirty(ksReadOnlyTransformState.DirtyFlag.POSITION))
                        {
                            // Uses the frame's own rotation and scale to offset position to the
                            // center of mass, the same way the initial value was set.
                            ksVector3 value = GetCenterOfMassPosition(ref frame);
                            m_positionSmoother.SetNextValue(value, frame.Teleport);
                        }
                        else if (!m_positionSmoother.ServerIdle)
                        {
                            m_positionSmoother.Idle();
                        }

                        if (frame.IsDirty(ksReadOnlyTransformState.DirtyFlag.ROTATION))
                        {
                            m_rotationSmoother.SetNextValue(frame.Rotation, frame.Teleport);
                        }
                        else if (!m_rotationSmoother.ServerIdle)
                        {
                            m_rotationSmoother.Idle();
                        }

                        if (frame.IsDirty(ksReadOnlyTransformState.DirtyFlag.SCALE))
                        {
                            m_scaleSmoother.SetNextValue(frame.Scale, frame.Teleport);
                        }
                        else if (!m_scaleSmoother.ServerIdle)
                        {
                            m_scaleSmoother.Idle();
                        }
                    }

                    for (int i = 0; i < m_propertySmoothers.Count; i++)
                    {
                        var pair = m_propertySmoothers[i];

                        // Update the value
                        ksMultiType value;
                        // A property missing from a frame stops that smoother's interpolation
                        // rather than keeping the old motion.
                        if (frame.Properties != null && frame.Properties.TryGetValue(pair.Key, out value))
                        {
                            pair.Value.SetNextValue(value, frame.Teleport);
                        }
                        else if (!pair.Value.ServerIdle)
                        {
                            pair.Value.Idle();
                        }
                    }

                    frame.CleanUp();
                }
            }

            if (m_interpolationTime > 0)
            {
                // Example: 0.05 s into a 0.1 s frame gives 0.5. A frame number of ulong.MaxValue
                // adds a full frame to the progress, so interpolation runs past the server value.
                float frameProgress = time / m_interpolationTime;

                if (frameNum == ulong.MaxValue)
                {
                    ++frameProgress;
                }

                for (int i = 0; i < m_smoothers.Count; i++)
                {
                    ISmoother smoother = m_smoothers[i];
                    if (smoother.ServerIdle == false)
                    {
                        smoother.Interpolate(frameProgress);
                    }
                }
            }

            return teleport;
        }

        /// <summary>
        /// Return the center of mass offset from the transform position, based on the pivot offset and rotation
        /// </summary>
        /// <param name="state">The current frame's transform state</param>
        /// <returns>The center of mass</returns>
        private ksVector3 GetCenterOfMassPosition(ksReadOnlyTransformState state)
        {
            // For a non-kinematic body with an offset center of mass, smoothing runs on the center
            // of mass so rotation does not swing the position.
            if (m_rigidBody != null && !m_rigidBody.IsKinematic && m_rigidBody.CenterOfMass != ksVector3.Zero)
            {
                return state.Position + (state.Rotation * ksVector3.Scale(m_rigidBody.CenterOfMass, state.Scale));
            }

            return state.Position;
        }

        private ksVector3 GetCenterOfMassPosition(ref Frame frame)
        {
            if (m_rigidBody != null && !m_rigidBody.IsKinematic && m_rigidBody.CenterOfMass != ksVector3.Zero)
            {
                return frame.Position + (frame.Rotation * ksVector3.Scale(m_rigidBody.CenterOfMass, frame.Scale));
            }

            return frame.Position;
        }

        #region Logging and Warnings

        /// <summary>
        /// Whether missing time keeper has been logged to console that session
        /// </summary>
        private static bool m_loggedMissingTimekeeper = false;

        /// <summary>
        /// The predicted property IDs that have not been received from the server yet
        /// </summary>
        private List<uint> m_missingProperties;
        #endregion
    }
}
