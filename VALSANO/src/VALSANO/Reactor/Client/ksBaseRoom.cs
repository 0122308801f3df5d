/*
 * Abstract base for a client connection to a room. It declares connection states and connect
 * results, and the operations a concrete room implements: connecting, updating, RPC dispatch,
 * entity and player lifecycle, input acknowledgement and property smoothing. It keeps little state
 * of its own: the current connection state, whose setter raises OnStateChange on every assignment,
 * a queue of incoming sync batches, a server event dispatcher, and a static table of connection
 * factories keyed by protocol that all rooms share. Entities and players call back into it, for
 * example through AddControlledEntity, CallEntityRPC and AddSmoothedPropertySync.
 */
using System.Collections.Generic;

namespace VALSANO.Reactor.Client
{
    public abstract partial class ksBaseRoom
    {
        #region Nested Types
        /// <summary>
        /// Values are listed in rising order, from not connected through handshake, model
        /// validation and authentication to connected, then disconnecting and disconnected.
        /// </summary>
        public enum ConnectionStates
        {
            NOT_CONNECTED = 0,
            CONNECTING = 1,
            HANDSHAKE = 2,
            VALIDATING_MODEL = 3,
            AUTHENTICATING = 4,
            CONNECTED = 5,
            DISCONNECTING = 6,
            DISCONNECTED = 7
        }
        /// <summary>
        /// Results are grouped by value. 0 to 6 are transport and room errors, the 100s are
        /// authentication errors, 200 is a room list error, and UNKNOWN_ERROR is uint.MaxValue.
        /// </summary>
        public enum ConnectStatus : uint
        {
            SUCCESS = 0,
            TIMEOUT = 1,
            ABORTED = 2,
            REFUSED = 3,
            RESET = 4,
            UNSUPPORTED_PROTOCOL = 5,
            ROOM_INITIALIZE_ERROR = 6,
            AUTH_ERR_USER_DEFINED = 100,
            AUTH_ERR_INVALID_PROTOCOL = 101,
            AUTH_ERR_CONNECTION_LIMIT = 102,
            GET_ROOMS_ERROR = 200,
            UNKNOWN_ERROR = 4294967295
        }
        public delegate void ConnectHandler(ConnectStatus status, uint customStatus);
        public delegate void DisconnectHandler(ConnectStatus status);
        public delegate void RPCHandler(ksMultiType[] arguments);
        public delegate void StateChangeHandler(ksBaseRoom room, ConnectionStates status);
        #endregion

        #region Events
        public event StateChangeHandler OnStateChange;
        #endregion

        #region Properties
        public ConnectionStates ConnectionState
        {
            get { return m_connectionState; }
            // The event fires on every assignment, including one that sets the same state again.
            set
            {
                m_connectionState = value;
                if (OnStateChange != null)
                {
                    OnStateChange(this, m_connectionState);
                }
            }
        }
        public abstract ksRoomInfo Info { get; }
        public abstract ksClientTime Time { get; }
        public abstract ksBasePhysics Physics { get; }
        public abstract bool IsConnecting { get; }
        public abstract bool IsConnected { get; }
        public abstract bool IsDisconnecting { get; }
        /// <summary>
        /// Returns 0 when no room info is available.
        /// </summary>
        public uint Id { get { return Info != null ? Info.Id : 0; } }
        public abstract bool SuppressCannotCallRPCWarning { get; set; }
        public abstract uint LocalPlayerId { get; set; }
        public abstract bool InputAcknowledged { get; }
        internal abstract ksInputRegistrar InputRegistrar { get; }
        internal abstract ksInput Input { get; }
        internal abstract ksPlayerControllerFactory PlayerControllerFactory { get; }
        internal Codec.ServerEventDispatcher ServerEvents { get { return m_serverEvents; } }
        internal abstract PropertySync PropertySync { get; }
        protected internal abstract ksVector3 Gravity { get; set; }
        /// <summary>
        /// Incoming sync batches are queued here. The property and the internal field expose the
        /// same queue.
        /// </summary>
        internal ksAtomicQueue<Codec.SyncBatch> RoomUpdates { get { return m_roomUpdates; } }
        #endregion

        #region Constructors
        protected ksBaseRoom()
        { }
        #endregion

        #region Methods
        public static void RegisterConnectionFactory(ksConnection.Protocols protocol, ksConnection.Factory connectionFactory)
        {
            // A null factory removes the entry for that protocol; any other factory replaces the
            // existing one. The table is static, so registration affects every room.
            if (connectionFactory != null)
            {
                m_connectionFactories[protocol] = connectionFactory;
            }
            else
            {
                m_connectionFactories.Remove(protocol);
            }
        }

        public abstract T GetTimeAdjuster<T>() where T : class, ksITimeAdjuster;

        internal abstract void Connect(ksPlayerControllerFactory playerControllerFactory, ksPlayerAPI.Session session, ksMultiType[] authArgs);
        internal abstract void Disconnect(bool immediate);
        public abstract string DiagnoseConnectionFailure();
        internal abstract void Update(float unscaledDeltaTime, float realDeltaTime);
        internal abstract void CallEntityRPC(uint entityId, uint rpcId, params ksMultiType[] arguments);
        internal abstract void AddControlledEntity(ksBaseEntity entity);
        internal abstract void RemoveControlledEntity(ksBaseEntity entity);
        internal abstract void PushTime(ulong serverTime, float serverDeltaTime, ulong frame);
        internal abstract void AcknowledgeInput(int numAcknowledgements);
        internal abstract bool FindOrCreatePlayer(uint playerId, out ksBasePlayer player);
        internal abstract void ActivatePlayer(uint playerId);
        internal abstract void InvokePlayerJoin(uint playerId);
        internal abstract bool ActivateSyncObject(SyncObject syncObject);
        internal abstract void DestroyPlayer(uint playerId);
        internal abstract void DestroySyncObject(SyncObject syncObject, bool isSyncGroupRemoval = false);
        internal abstract void AddActiveSyncObject(SyncObject syncObject);
        internal abstract void RemoveActiveSyncObject(SyncObject syncObject);
        internal abstract void ExecuteRoomRPC(uint rpcId, ksMultiType[] rpcArgs);
        internal abstract void ExecuteEntityRPC(uint entityId, uint rpcId, ksMultiType[] rpcCArgs);
        internal abstract void AddSmoothedPropertySync(PropertySync propertySync);
        internal abstract void RemoveSmoothedPropertySync(PropertySync propertySync);
        internal abstract void UpdateEntityProperties(SyncObject syncObject, KeyValuePair<uint, ksMultiType>[] updates, ulong frameNum);
        /// <summary>
        /// By default the server's time scale is ignored; subclasses override this method to apply
        /// it.
        /// </summary>
        protected internal virtual void ApplyServerTimeScale(float timeScale)
        {
        }

        public abstract int RPCLatency { get; }
        public abstract int Latency { get; }
        public abstract bool IsIdle { get; set; }
        public abstract double IdleTime { get; }

        internal abstract void RemoveSyncGroups(HashSet<uint> syncGroups);
        #endregion

        #region Private Members
        internal ksAtomicQueue<Codec.SyncBatch> m_roomUpdates = new ksAtomicQueue<Codec.SyncBatch>();
        protected ConnectionStates m_connectionState;
        #endregion

        public abstract ksConnection.Protocols Protocol { get; set; }

        protected internal abstract bool InvokeRPC(uint rpcId, ksMultiType[] rpcArgs);

        internal static Dictionary<ksConnection.Protocols, ksConnection.Factory> m_connectionFactories = new Dictionary<ksConnection.Protocols, ksConnection.Factory>();

        /// <summary>
        /// Carries a connect result together with a user-defined code.
        /// </summary>
        internal class ConnectEvent
        {
            public ConnectStatus Error;
            public uint UserError;

            public ConnectEvent(ConnectStatus error, uint userError)
            {
                Error = error;
                UserError = userError;
            }
        }

        /// <summary>
        /// Carries the status that a disconnect ended with.
        /// </summary>
        internal class DisconnectEvent
        {
            public ConnectStatus Error;

            public DisconnectEvent(ConnectStatus error)
            {
                Error = error;
            }
        }

        /// <summary>
        /// Exposed through ServerEvents; nothing in this class assigns it.
        /// </summary>
        internal Codec.ServerEventDispatcher m_serverEvents;
    }
}
