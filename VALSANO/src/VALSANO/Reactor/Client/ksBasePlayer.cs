/*
 * Base class for a client-side player, holding its id, whether it is local, its synced properties,
 * an optional predictor and a leave event. The property sync is created in the constructor and
 * kept for the player's lifetime, while the room is assigned through BaseRoom. Assigning Predictor
 * initializes and enables the new predictor, disables and detaches the old one, and adds or
 * removes the property sync in the room's smoothing set. CleanUp disables and detaches any
 * predictor and then drops the room.
 */
using System;

namespace VALSANO.Reactor.Client
{
    public abstract class ksBasePlayer
    {
        #region Nested Types
        public delegate void LeaveHandler();
        #endregion

        #region Events
        public event LeaveHandler OnLeave;
        public ksEventMap<ksDelegates.PropertyChangeHandler> OnPropertyChange { get { return m_propertySync.OnPropertyChange; } }
        #endregion

        #region Properties
        internal PropertySync PropertySync { get { return m_propertySync; } }
        public ksPropertyMap Properties { get { return m_propertySync.Properties; } }

        public ksIPredictor Predictor
        {
            get
            {
                return m_propertySync.Predictor;
            }
            set
            {
                // A predictor needs a room to initialize against, so without one the assignment is
                // refused with a warning.
                if (m_room == null)
                {
                    ksLog.Warning(this, "Cannot set a predictor on a disconnected player.");
                    return;
                }

                if (Predictor == value)
                {
                    return;
                }
                    
                // A predictor that fails to initialize is detached and discarded, and the current
                // predictor stays in place.
                if (value != null && !value.Initialize(m_room, null, this))
                {
                    value.Detached();
                    return;
                }

                ksIPredictor oldPredictor = Predictor;
                m_propertySync.Predictor = value;

                // The new predictor is enabled before the old one is disabled and detached.
                if (value != null)
                {
                    value.Enabled();
                }

                if (oldPredictor != null)
                {
                    oldPredictor.Disabled();
                    oldPredictor.Detached();
                }

                // With a predictor set, the property sync is added to the room's smoothed set;
                // setting null removes it.
                if (Predictor == null)
                {
                    m_room.RemoveSmoothedPropertySync(m_propertySync);
                }
                else
                {
                    m_room.AddSmoothedPropertySync(m_propertySync);
                }
            }
        }

        public bool IsLocal { get { return m_isLocal; } internal set { m_isLocal = value; } }
        public uint Id { get { return m_id; } }
        #endregion

        #region Constructors
        public ksBasePlayer(uint id)
        {
            m_id = id;
            m_propertySync = new PropertySync(this);
        }
        #endregion

        #region Methods
        protected internal abstract void InitializeScripts();
        protected internal abstract void Destroy();
        protected internal ksBaseRoom BaseRoom { get { return m_room; } set { m_room = value; } }
        internal void CleanUp()
        {
            // The predictor is disabled and detached directly, without going through the Predictor
            // setter, before the room reference is dropped.
            if (m_propertySync.Predictor != null)
            {
                m_propertySync.Predictor.Disabled();
                m_propertySync.Predictor.Detached();
                m_propertySync.Predictor = null;
            }

            BaseRoom = null;
        }
        internal void InvokeOnLeave()
        {
            if (OnLeave != null)
            {
                // Exceptions thrown by leave handlers are not caught here.
                OnLeave();
            }
        }
        [Obsolete("Smoothed properties are configured by the predictor instead.")]
        public void SetPredictionBehaviour(uint propertyId, ksPredictionBehaviour behaviour)
        { }
        [Obsolete("Use Predictor.IsPredictedProperty(propertyId) instead.")]
        public ksPredictionBehaviour GetPredictionBehaviour(uint propertyId)
        {
            return new ksPredictionBehaviour();
        }
        public ksMultiType GetPropertyServerValue(uint propertyId)
        {
            return PropertySync.GetPropertyServerValue(propertyId);
        }
        #endregion

        #region Private Members
        private PropertySync m_propertySync;
        private bool m_isLocal;
        private uint m_id;
        private ksBaseRoom m_room;
        #endregion
    }
}
