/*
 * Runs the client side of one server room. It connects through a series of stages: CONNECTING,
 * HANDSHAKE, VALIDATING_MODEL, AUTHENTICATING, then CONNECTED. Once connected it decodes server
 * frames into players, entities and property state, and sends input, RPCs, pings and idle changes
 * back. Network callbacks only record connect and disconnect events and queue work. Update, called
 * once per client frame, dispatches those events, processes queued server frames, advances client
 * time, sends input, runs prediction and scripts, then flushes the outgoing buffer. Entities, sync
 * objects and smoothed property syncs sit in lists whose items store their own position, so
 * removal is a swap with the last item. Connect calls CleanUp first, and CleanUp resets the room
 * so it can be connected again.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using Codec;

namespace VALSANO.Reactor.Client {
	public abstract partial class ksBaseRoom<Player, Entity> : ksBaseRoom, ksIRoom<Player, Entity>
		where Player : ksBasePlayer
		where Entity : ksBaseEntity {

		/// <summary>
		/// OnConnect and OnDisconnect are raised only from HandleConnectionEvents inside Update,
		/// not when the connection callback that recorded the event runs.
		/// </summary>
		public event ConnectHandler OnConnect;
		public event DisconnectHandler OnDisconnect;
		public event PlayerJoinHandler OnPlayerJoin;
		/// <summary>
		/// Called when the player has left the room but before it has been destroyed.
		/// </summary>
		public event PlayerLeaveHandler OnPlayerLeave;
		/// <summary>
		/// OnSpawnEntity fires in ProcessServerFrame after an entity's scripts are initialized.
		/// OnDestroyEntity fires only for entities whose spawn was already processed (see
		/// DestroySyncObject).
		/// </summary>
		public event SpawnEntityHandler OnSpawnEntity;
		public event DestroyEntityHandler OnDestroyEntity;

		/// <summary>
		/// Property-change handlers live on the room's own PropertySync and are keyed by property
		/// id.
		/// </summary>
		public ksEventMap<ksDelegates.PropertyChangeHandler> OnPropertyChange { get { return PropertySync.OnPropertyChange; } }
		/// <summary>
		/// Room RPC handlers keyed by RPC id; ExecuteRoomRPC calls them before the room's own
		/// InvokeRPC.
		/// </summary>
		private ksEventMap<RPCHandler> m_rpcEventMap = new ksEventMap<RPCHandler>();
		public ksEventMap<RPCHandler> OnRPC { get { return m_rpcEventMap; } }

		private ksRoomInfo m_roomInfo;
		/// <summary>
		/// Coroutines advance once per connected Update, using the adjusted delta and real delta.
		/// </summary>
		public ksCoroutineManager Coroutines {get{return m_coroutineManager;}}
		private ksCoroutineManager m_coroutineManager = new ksCoroutineManager();
		public sealed override ksRoomInfo Info { get { return m_roomInfo; } }
		public sealed override ksClientTime Time { get { return m_time; } }
		/// <summary>
		/// CleanUp replaces this with a fresh ksClientTime, so a reference cached before CleanUp
		/// stops tracking the room's time.
		/// </summary>
		private ksClientTime m_time = new ksClientTime();

		/// <summary>
		/// Sets the room property values immediately updating all dependent property
		/// values, queues a network update to broadcast the property to the other clients.
		/// </summary>
		public ksPropertyMap Properties { get { return m_propertySync.Properties; } }

		/// <summary>
		/// Gets or sets the current property predictor.
		/// </summary>
		public ksIPredictor Predictor {
			get { return m_propertySync.Predictor; }
			set {
				if (Predictor == value)
					return;

				// A new predictor must initialize against this room; if it fails, it is detached
				// and the current predictor stays in place.
				if (value != null && !value.Initialize(this, null, null)) {
					value.Detached();
					return;
				}

				var oldPredictor = Predictor;
				m_propertySync.Predictor = value;

				// Before a successful connect the swap only detaches the old predictor. Enabling
				// the new one and registering it for smoothing happen later in
				// InitializePropertyPredictor.
				if (!m_initialized) {
					if (oldPredictor != null)
						oldPredictor.Detached();
					return;
				}

				// While connected, the new predictor is enabled before the old one is disabled and
				// detached.
				if (value != null)
					value.Enabled();

				if (oldPredictor != null) {
					oldPredictor.Disabled();
					oldPredictor.Detached();
				}

				// The room PropertySync stays in the smoothed list only while a predictor exists,
				// so assigning null stops room-level smoothing.
				if (Predictor == null)
					RemoveSmoothedPropertySync(m_propertySync);
				else
					AddSmoothedPropertySync(m_propertySync);
			}
		}

		/// <summary>
		/// Gets a constant list of the time adjusters.
		/// </summary>
		public ksConstList<ksITimeAdjuster> TimeAdjusters {
			get {
				// The read-only wrapper is built on first access and reused afterwards.
				if (m_constTimeAdjusters == null)
					m_constTimeAdjusters = new ksConstList<ksITimeAdjuster>(m_timeAdjusters);
				return m_constTimeAdjusters;
			}
		}
		private ksConstList<ksITimeAdjuster> m_constTimeAdjusters;
		/// <summary>
		/// Order matters: SyncTime passes the delta through the adjusters in list order, each
		/// getting the previous one's output. The constructor adds a ksTimeRestrainer first and a
		/// ksTimeKeeper second.
		/// </summary>
		private List<ksITimeAdjuster> m_timeAdjusters = new List<ksITimeAdjuster>();

		/// <summary>
		/// The four handshake stages count as connecting, so IsConnecting and IsConnected are never
		/// both true.
		/// </summary>
		public sealed override bool IsConnecting { get { return m_connectionState == ConnectionStates.CONNECTING || m_connectionState == ConnectionStates.HANDSHAKE || m_connectionState == ConnectionStates.VALIDATING_MODEL || m_connectionState == ConnectionStates.AUTHENTICATING; } }

		/// <summary>
		/// DISCONNECTING still counts as connected, which is why CanCallRPC also checks
		/// IsDisconnecting.
		/// </summary>
		public sealed override bool IsConnected {get { return m_connectionState == ConnectionStates.CONNECTED || m_connectionState == ConnectionStates.DISCONNECTING; } }

		public sealed override bool IsDisconnecting { get { return m_connectionState == ConnectionStates.DISCONNECTING; } }

		private bool m_suppressCannotCallRPCWarning;
		public sealed override bool SuppressCannotCallRPCWarning { get { return m_suppressCannotCallRPCWarning; } set { m_suppressCannotCallRPCWarning = value; } }

		/// <summary>
		/// Set in ActivatePlayer when the activated player's id matches LocalPlayerId; cleared when
		/// that player is destroyed or the room goes idle.
		/// </summary>
		public Player LocalPlayer { get { return m_localPlayer; } }
		private Player m_localPlayer;

		public ksConstList<Player> Players {
			get {
				if (m_constPlayers == null)
					m_constPlayers = new ksConstList<Player>(m_players);
				return m_constPlayers;
			}
		}
		private ksConstList<Player> m_constPlayers;
		private List<Player> m_players = new List<Player>();
		/// <summary>
		/// Finds only activated players; a player still waiting in m_newPlayerMap returns null.
		/// </summary>
		public Player GetPlayer(uint id) {
			Player player;
			m_playerMap.TryGetValue(id, out player);
			return player;
		}
		/// <summary>
		/// Players are first created into m_newPlayerMap by FindOrCreatePlayer, then moved here by
		/// ActivatePlayer. Both maps are checked on creation, so an id gets at most one player
		/// instance.
		/// </summary>
		private ksAtomicDictionary<uint, Player> m_playerMap = new ksAtomicDictionary<uint, Player>();
		private ksAtomicDictionary<uint, Player> m_newPlayerMap = new ksAtomicDictionary<uint, Player>();

		/// <summary>
		/// One view over the permanent and dynamic entity lists, built on first access.
		/// </summary>
		public ksMultiList<Entity> Entities {
			get {
				if (m_entities == null)
					m_entities = new ksMultiList<Entity>(m_permanentEntities, m_dynamicEntities);
				return m_entities;
			}
		}
		private ksMultiList<Entity> m_entities;

		public ksConstList<Entity> PermanentEntities {
			get {
				if (m_constPermanentEntities == null)
					m_constPermanentEntities = new ksConstList<Entity>(m_permanentEntities);
				return m_constPermanentEntities;
			}
		}
		private ksConstList<Entity> m_constPermanentEntities;
		/// <summary>
		/// Each PropertySync in this list stores its position in Index, or -1 when absent. Add and
		/// remove rely on that to stay O(1).
		/// </summary>
		private List<PropertySync> m_smoothedPropertySyncs = new List<PropertySync>();
		/// <summary>
		/// Dynamic sync objects by id; GetEntity looks here before the permanent map.
		/// </summary>
		private Dictionary<uint, SyncObject> m_objectMap = new Dictionary<uint, SyncObject>();
		/// <summary>
		/// Sync objects with a predictor that have received property updates. Each stores its
		/// position in Index, and RemoveActiveSyncObject swap-removes them.
		/// </summary>
		private List<SyncObject> m_activeSyncObjects = new List<SyncObject>();
		/// <summary>
		/// Each entity's Index equals its position here; DestroySyncObject keeps that true by
		/// moving the last entity into the freed slot.
		/// </summary>
		private List<Entity> m_dynamicEntities = new List<Entity>();
		/// <summary>
		/// Entities created since the last processed server frame. ProcessServerFrame initializes
		/// their scripts, fires OnSpawnEntity, then clears the list.
		/// </summary>
		private List<Entity> m_entitiesToInitialize = new List<Entity>();
		public ksConstList<Entity> DynamicEntities {
			get {
				if (m_constDynamicEntities == null)
					m_constDynamicEntities = new ksConstList<Entity>(m_dynamicEntities);
				return m_constDynamicEntities;
			}
		}
		private ksConstList<Entity> m_constDynamicEntities;
		/// <summary>
		/// Entities driven by a local player controller; AddControlledEntity skips duplicates.
		/// </summary>
		List<Entity> m_controlledEntities = new List<Entity>();
		public ksConstList<Entity> ControlledEntities {
			get {
				if (m_constControlledEntities == null)
					m_constControlledEntities = new ksConstList<Entity>(m_controlledEntities);
				return m_constControlledEntities;
			}
		}
		private ksConstList<Entity> m_constControlledEntities;
		private List<Entity> m_permanentEntities = new List<Entity>();
		private Dictionary<uint, Entity> m_permanentEntityMap = new Dictionary<uint, Entity>();
		/// <summary>
		/// Dynamic entities win over permanent ones with the same id. An id found in neither
		/// returns null.
		/// </summary>
		public Entity GetEntity(uint entityId) {
			SyncObject syncObject = null;
			if (m_objectMap.TryGetValue(entityId, out syncObject))
				return (Entity)syncObject.Entity;

			Entity permanentEntity;
			m_permanentEntityMap.TryGetValue(entityId, out permanentEntity);
			return permanentEntity;
		}


		public sealed override uint LocalPlayerId { get { return m_localPlayerId; } set { m_localPlayerId = value; } }
		private uint m_localPlayerId;

		/// <summary>
		/// True only when no full input-state send awaits acknowledgement and at least one
		/// controller has been reported. For example, the first full send with no controllers
		/// reported raises the pending count to 1, and the value stays false until
		/// AcknowledgeInput(1).
		/// </summary>
		public sealed override bool InputAcknowledged { get { return m_pendingInputAcknowledgements == 0 && m_inputRegistrar.NumReportedControllers > 0; } }
		private int m_pendingInputAcknowledgements;

		/// <summary>
		/// Zero sends input every Update, a positive value sends it in fixed steps, and a negative
		/// value sends none from Update. Setting zero or less also discards accumulated time, so a
		/// later positive interval starts from an empty timer.
		/// </summary>
		public float InputInterval {
			get { return m_inputInterval; }
			set {
				m_inputInterval = value;
				if (value <= 0)
					m_inputTimer = 0;
			}
		}
		/// <summary>
		/// Defaults to 60 input sends per second of real time.
		/// </summary>
		private float m_inputInterval = 1/60f;
		public bool SendUnchangedInput { get { return m_sendUnchangedInput; } set { m_sendUnchangedInput = value; } }
		private bool m_sendUnchangedInput;

		public bool MultiButtonStateEnabled { get { return m_input.MultiButtonStateEnabled; } set { m_input.MultiButtonStateEnabled = value; } }

		internal sealed override PropertySync PropertySync { get { return m_propertySync; } }
		private PropertySync m_propertySync;
		internal sealed override ksInputRegistrar InputRegistrar { get { return m_inputRegistrar; } }
		private ksInputRegistrar m_inputRegistrar = new ksInputRegistrar();

		internal sealed override ksInput Input { get { return m_input; } }

		internal sealed override ksPlayerControllerFactory PlayerControllerFactory { get { return m_playerControllerFactory; } }

		/// <summary>
		/// Passed to the frame decoder only in ReceiveHandshake, so the setter refuses changes once
		/// connecting has begun.
		/// </summary>
		private bool m_decodeFrameSections = true;
		internal bool DecodeFrameSections {
			get { return m_decodeFrameSections; }
			set {
				if (IsConnected || IsConnecting)
					throw new Exception("DecodeFrameSections cannot be set on a room that is connected or connecting.");
				m_decodeFrameSections = value;
			}
		}

		/// <summary>
		/// Measured with pings queued in m_sendBuffer, so it includes the batching delay before
		/// flushes. Latency uses pings sent directly.
		/// </summary>
		public sealed override int RPCLatency {
			get {
				if (!IsConnected)
					return -1;
				return m_rpcLatency;
			}
		}
		/// <summary>
		/// Ring buffer of the last 20 round-trip samples in ticks; m_rpcPingIndex is the slot last
		/// written.
		/// </summary>
		private long[] m_rpcPingHistory = new long[20];
		private int m_rpcPingIndex;
		/// <summary>
		/// Timestamp of an RPC pong, stored by ReceivePong and consumed (then zeroed) by
		/// UpdateLatency during Update.
		/// </summary>
		private long m_receivedRPCPing;
		/// <summary>
		/// Allows only one RPC ping in flight; it is cleared when one is queued and set again when
		/// its pong is processed.
		/// </summary>
		private bool m_canSendRPCPing = true;
		private int m_rpcLatency;

		public sealed override int Latency {
			get {
				if (!IsConnected)
					return -1;

				return m_latency;
			}
		}
		/// <summary>
		/// Ring buffer of the last 20 samples from the directly sent pings.
		/// </summary>
		private long[] m_pingHistory = new long[20];
		private int m_pingIndex;
		private int m_latency;

		/// <summary>
		/// Seconds of real time between ping sends while connected.
		/// </summary>
		private const float PING_DELAY = 0.5f;
		private float m_pingDelay;

		private ksInput m_input;
		private float m_inputTimer;
		/// <summary>
		/// Tick count of the last SendInput that had an explicit delta; -1 means none yet.
		/// </summary>
		private long m_lastInputTime = -1;

		private ksPlayerControllerFactory m_playerControllerFactory;

		/// <summary>
		/// Server time of the previous frame in microseconds; PushTime scales it by 1e-6 to
		/// seconds.
		/// </summary>
		private ulong m_serverTime;
		/// <summary>
		/// Sum of server frame deltas pushed since Update last began processing queued frames; used
		/// to derive TimeScale.
		/// </summary>
		private float m_serverTotalDeltaTime;

		private ksPlayerAPI.Session m_playerAPISession;
		private ksMultiType[] m_authenticationArgs;

		/// <summary>
		/// m_sentIdle is the idle state requested through IsIdle; m_idleTime is the real time at
		/// which it last changed.
		/// </summary>
		private bool m_sentIdle;
		private bool m_receivedIdle; // Server wants to change idle state.
		private bool m_handleIdle; // Idle change to be processed before rendering next frame.
		private double m_idleTime;

		/// <summary>
		/// m_initialized is set by a successful connect event and cleared by CleanUp.
		/// m_scriptsInitialized is reset by Connect so InitializeScripts runs once per connection,
		/// at the first server frame.
		/// </summary>
		private bool m_initialized;
		private bool m_scriptsInitialized;

		/// <summary>
		/// Buffered outgoing messages are flushed at most 60 times per second.
		/// </summary>
		private const float SEND_PACKET_DELAY = 1/60f;
		private float m_sendPacketsDelay = 0;

		/// <summary>
		/// Only the first connect or disconnect event is kept until HandleConnectionEvents consumes
		/// it.
		/// </summary>
		private ConnectEvent m_connectEvent;
		private DisconnectEvent m_disconnectEvent;
		private ksConnection m_connection;
		/// <summary>
		/// Created on a successful socket connect; routes received packets by code to the Receive
		/// handlers.
		/// </summary>
		private PacketChannel m_packetIO;
		/// <summary>
		/// Created from the handshake packet and used to decode every later frame and the model.
		/// </summary>
		private EntityData m_frameDecoder;
		private PacketReader m_decoder = new PacketReader();
		private PacketWriter m_encoder = new PacketWriter();
		/// <summary>
		/// Collects RPCs, input, RPC pings and keepalives between flushes. After each send a fresh
		/// buffer replaces it, and SentPacket releases the sent one.
		/// </summary>
		private ksStreamBuffer m_sendBuffer;
		private ksConnection.Protocols m_protocol;

		/// <summary>
		/// Zero progress is reported when there is no connection.
		/// </summary>
		public ksFrameInfo ReadProgress { get { return m_connection!=null?m_connection.ReadProgress:new ksFrameInfo(0,0); } }
		public ksFrameInfo WriteProgress { get { return m_connection!=null?m_connection.WriteProgress:new ksFrameInfo(0,0); } }

		/// <summary>
		/// A null room info is replaced with an empty one so Info, Host and Port are always
		/// readable.
		/// </summary>
		public ksBaseRoom(ksRoomInfo roomInfo) {
			m_roomInfo = (roomInfo == null) ? new ksRoomInfo() : roomInfo;

			m_propertySync = new PropertySync(this);
			// The input object comes from a shared pool and is marked non-destroyable for the
			// room's lifetime.
			m_input = ksObjectPool<ksInput>.Instance.Fetch();
			m_input.CanDestroy = false;

			m_timeAdjusters.Add(new ksTimeRestrainer());
			var timeKeeper = new ksTimeKeeper();
			m_timeAdjusters.Add(timeKeeper);

			// Default TCP and RUDP factories are registered only when none exists for that
			// protocol, so a factory registered earlier is kept.
			if (!m_connectionFactories.ContainsKey(ksConnection.Protocols.TCP))
				RegisterConnectionFactory(ksConnection.Protocols.TCP, () => new ksTCPConnection());

			if (!m_connectionFactories.ContainsKey(ksConnection.Protocols.RUDP))
				RegisterConnectionFactory(ksConnection.Protocols.RUDP, () => new ksRUDPConnection());
		}

		/// <summary>
		/// Delegates to the main constructor with empty room info.
		/// </summary>
		public ksBaseRoom() : this(new ksRoomInfo()) { }

		/// <summary>
		/// Gets the time adjuster of the specified type, null if it does not exist.
		/// </summary>
		/// <typeparam name="T">The type of time adjuster to get.</typeparam>
		public sealed override T GetTimeAdjuster<T>() {
			// Returns the first adjuster in list order that casts to T, which includes subclasses
			// of T.
			for (int i = 0; i < m_timeAdjusters.Count; ++i) {
				T adjuster = m_timeAdjusters[i] as T;
				if (adjuster != null)
					return adjuster;
			}
			return null;
		}

		/// <summary>
		/// Adds a client time adjuster. Time adjusters cannot be added if the room is not-disconnected.
		/// </summary>
		/// <param name="timeAdjuster">The time adjuster to add.</param>
		public void AddTimeAdjuster(ksITimeAdjuster timeAdjuster) {
			// Adding is refused with a warning while IsConnected is true, including while
			// disconnecting.
			if (!CanModifyTimeAdjusters())
				return;
			m_timeAdjusters.Add(timeAdjuster);
		}

		/// <summary>
		/// Removes the time adjuster from the client.  Time adjusters cannot be removed if the room is not-disconnected.
		/// </summary>
		/// <returns><c>true</c>, if the time adjuster was removed, <c>false</c> otherwise.</returns>
		/// <param name="timeAdjuster">The time adjuster to remove.</param>
		public bool RemoveTimeAdjuster(ksITimeAdjuster timeAdjuster) {
			if (!CanModifyTimeAdjusters())
				return false;
			return m_timeAdjusters.Remove(timeAdjuster);
		}

		/// <summary>
		/// Removes the time adjuster of the specified type. Time adjusters cannot be removed if the room is not-disconnected.
		/// </summary>
		/// <typeparam name="T">The type of adjuster to remove.</typeparam>
		/// <returns><c>true</c> if the time adjuster was removed, <c>false</c> otherwise.</returns>
		public bool RemoveTimeAdjuster<T>() where T : ksITimeAdjuster {
			if (!CanModifyTimeAdjusters())
				return false;

			// Only the first adjuster of type T is removed.
			for (int i = 0; i < m_timeAdjusters.Count; ++i) {
				if (m_timeAdjusters[i] is T) {
					m_timeAdjusters.RemoveAt(i);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Clears the time adjusters from the client.  Time adjusters cannot be removed if the room is not-disconnected.
		/// </summary>
		public void ClearTimeAdjusters() {
			if (CanModifyTimeAdjusters())
				m_timeAdjusters.Clear();
		}

		/// <summary>
		/// Only IsConnected is checked, so changes are allowed while disconnected or in the
		/// handshake stages.
		/// </summary>
		private bool CanModifyTimeAdjusters() {
			if (IsConnected) {
				ksLog.Warning(this, "Time adjusters cannot be added to or removed from a connected room.");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Register an rpc handler.
		/// </summary>
		/// <param name="rpcId">The RPC id.</param>
		/// <param name="rpcHandler">The RPC handler to be called when the RPC is called.</param>
		public void RegisterRPC(uint rpcId, RPCHandler rpcHandler) {
			// Null handlers are ignored, so the map never stores a null entry from here.
			if (rpcHandler != null)
				OnRPC[rpcId] += rpcHandler;
		}

		/// <summary>
		/// Unregister an rpc handler.
		/// </summary>
		/// <param name="rpcId">The RPC id.</param>
		/// <param name="rpcHandler">The RPC handler to no longer call when the RPC is executed.</param>
		public void UnregisterRPC(uint rpcId, RPCHandler rpcHandler) {
			if (rpcHandler != null)
				OnRPC[rpcId] -= rpcHandler;
		}

		/// <summary>
		/// Sends the room input to the server, you should generally not call this directly.
		/// </summary>
		/// <param name="forceUpdate">Set to <c>true</c> to force an update of the state portion of the input flags rather than a controller update.</param>
		/// <param name="deltaTime">If >= 0 the deltaTime to use during this single send input, otherwise the deltaTime is figured as real time since the last call to SendInput.</param>
		public void SendInput(bool forceUpdate = false, float deltaTime = -1) {
			// Update sets Updated before its first send, so this runs for later sends in the same
			// Update or calls from outside Update. Each registered button is set again to its
			// current down state.
			if (!m_input.Updated) {
				// Set all of the iput buttons to the correct state.
				for (int i = 0; i < m_inputRegistrar.Buttons.Count; ++i) {
					uint buttonId = m_inputRegistrar.Buttons[i];
					m_input.SetButton(buttonId, m_input.IsDown(buttonId));
				}
			}
			// Cleared so that further sends within this Update take the button refresh above.
			m_input.Updated = false;

			// A changed controller set triggers a full input-state write. It counts as awaiting
			// acknowledgement only if no controllers were reported before this write.
			if (m_inputRegistrar.CheckControllersDirty()) {
				if (m_inputRegistrar.NumReportedControllers == 0)
					m_pendingInputAcknowledgements++;
				m_encoder.WriteInputState(m_inputRegistrar, m_input, m_sendBuffer);
				m_inputRegistrar.RecordControllers();
				m_inputRegistrar.StateDirty = false;
			} else // update either all input data
				  if (m_inputRegistrar.StateDirty || forceUpdate) {
					m_encoder.WriteInputStateCompact(m_inputRegistrar, m_input, m_sendBuffer);
					m_inputRegistrar.StateDirty = false;
				}

			// Time deltas are overridden only for the prediction pass below and restored at the
			// end, so the override never leaks into Update's timing.
			float oldDelta = Time.UnscaledDelta;
			float oldUnscaledDelta = Time.AdjustedUnscaledDelta;
			float oldRealDelta = Time.RealDelta;
			if (deltaTime >= 0) {
				// This keeps the adjusters' ratio: with UnscaledDelta 0.02, AdjustedUnscaledDelta
				// 0.021 and deltaTime 1/60, the adjusted value becomes 0.021 * (0.01667 / 0.02) ≈
				// 0.0175.
				Time.AdjustedUnscaledDelta = (Time.UnscaledDelta > 0) ? (Time.AdjustedUnscaledDelta * (deltaTime / Time.UnscaledDelta)) : deltaTime;
				Time.UnscaledDelta = deltaTime;
				long currentTime = DateTime.Now.Ticks;
				// Ticks are 100 ns, so dividing by 1e7 gives seconds since the previous
				// explicit-delta send. The first such send uses deltaTime itself.
				Time.RealDelta = (m_lastInputTime >= 0) ? ((currentTime - m_lastInputTime) / 1e7f) : deltaTime;
				m_lastInputTime = currentTime;
			}

			// Physics transforms are synced before predictors read entity state.
			if (Physics != null && Physics.AutoSync)
				Physics.SyncTransforms();

			// Update controlled entity predictions
			for (int entityIndex = 0; entityIndex < m_controlledEntities.Count; ++entityIndex) {
				var entity = m_controlledEntities[entityIndex];
				if (entity.Predictor != null && entity.PlayerController.UseInputPrediction) {
					entity.Properties.UseControllerValues = true;
					entity.UseControllerTransform = true;
					entity.Predictor.InputUpdate((ksInput)m_input.Clone());
					entity.Properties.UseControllerValues = false;
					entity.UseControllerTransform = false;
					entity.SyncObject.ClearNonPredictedControllerProperties();
				}
			}

			// Restores the unscaled delta from the UnscaledDelta value saved above.
			Time.UnscaledDelta = oldDelta;
			Time.AdjustedUnscaledDelta = oldUnscaledDelta;
			Time.RealDelta = oldRealDelta;
		}

		/// <summary>
		/// Destroy the entities and players so that the room can be used again.
		/// </summary>
		public virtual bool CleanUp() {
			// Refuses while connected or connecting, because the network callbacks still use the
			// lists cleared below.
			if (IsConnected || IsConnecting) {
				ksLog.Warning(this, "Cannot clean up while the room is connected. Disconnect before calling CleanUp()");
				return false;
			}

			// Returns false when no successful connect has initialized the room since the last
			// CleanUp.
			if (!m_initialized)
				return false;

			m_initialized = false;

			// Players are destroyed and cleaned up here without raising OnPlayerLeave.
			for (int i = 0; i < m_players.Count; ++i) {
				m_players[i].Destroy();
				m_players[i].CleanUp();
			}

			// Dynamic entities go through their sync objects without raising OnDestroyEntity.
			for (int i = 0; i < m_dynamicEntities.Count; ++i) {
				m_dynamicEntities[i].SyncObject.Destroy(false);
			}

			// Permanent entities are flagged destroyed before Destroy is called on them.
			foreach (var kvp in m_permanentEntityMap) {
				kvp.Value.IsDestroyed = true;
				kvp.Value.Destroy(false);
			}

			// Index is zero or more only while the room PropertySync is registered for smoothing,
			// which happens only with a predictor. That predictor is disabled here.
			if (m_propertySync.Index >= 0) {
				m_propertySync.Index = -1;
				m_propertySync.Predictor.Disabled();
			}

			// Queued room updates are dropped so frames from the old connection are never
			// processed.
			m_roomUpdates.Clear();
			m_dynamicEntities.Clear();
			m_objectMap.Clear();
			m_activeSyncObjects.Clear();
			m_permanentEntities.Clear();
			m_permanentEntityMap.Clear();
			m_players.Clear();
			m_playerMap.Clear();
			m_propertySync.Clear();
			m_smoothedPropertySyncs.Clear();
			m_newPlayerMap.Clear();
			m_entitiesToInitialize.Clear();
			m_inputRegistrar.Clear();

			m_localPlayer = null;
			m_serverTime = 0;
			m_serverTotalDeltaTime = 0;
			m_playerAPISession = null;
			m_pendingInputAcknowledgements = 0;
			m_lastInputTime = -1;
			// A fresh time object resets frame, server time and deltas; Time.Frame is zero again,
			// so Update sends no input until the next server frame time is pushed.
			m_time = new ksClientTime();
			Gravity = ksVector3.Zero;
			// NOT_CONNECTED marks a cleaned room, unlike DISCONNECTED, which failed or closed
			// connections leave behind.
			ConnectionState = ConnectionStates.NOT_CONNECTED;
            return true;
        }

        /// <summary>
        /// Rooms are equal by id, or by host and port even when the ids differ. otherRoom must not
        /// be null.
        /// </summary>
        public bool Equals(ksBaseRoom otherRoom) { return Id == otherRoom.Id || (Info.Host == otherRoom.Info.Host && Info.Port == otherRoom.Info.Port); }

		/// <summary>
		/// Invoked by the higher level client just before a connection attempt is made
		/// to allow any custom initialization logic.
		/// </summary>
		/// <returns><c>false</c> to abort the connection, <c>true</c> to continue.</returns>
		protected virtual bool ConnectionStarted() { return true; }

		/// <summary>
		/// Invoked when the client successfully connects to the room and before the connect
		/// handlers are called.
		/// </summary>
		protected virtual void Connected() { }

		/// <summary>
		/// Invoked when permanent entities are to be loaded.
		/// </summary>
		/// <param name="entities">The list into which the entities should be added.</param>
		protected internal virtual void LoadPermanentEntities(List<Entity> entities) { }

		/// <summary>
		/// Creates a new player instance.
		/// </summary>
		protected internal abstract Player CreatePlayer(uint id);

		/// <summary>
		/// Create a new entity instance to be initialized as the server creates entities.
		/// </summary>
		protected internal abstract Entity CreateEntity();

		/// <summary>
		/// Invoked to allow configuration of the player's scripts.
		/// </summary>
		protected internal abstract void LoadPlayerScripts(Player player);

		/// <summary>
		/// Invoked just before the first time the scripts that are attached to entities are ran or just before the first time a server's
		/// frame is executed UNLESS the client does not have the same number of prop defs and entity defs as the server.
		/// </summary>
		protected internal abstract void InitializeScripts();

		/// <summary>
		/// Invoked just after the client updates properties immediately prior to updating the scripts attached to entities.
		/// </summary>
		protected internal abstract void UpdateScripts();

		/// <summary>
		/// Each connect starts from a cleaned room. Every failure path sets DISCONNECTED and stores
		/// a connect event that OnConnect reports on the next Update.
		/// </summary>
		internal sealed override void Connect(ksPlayerControllerFactory playerControllerFactory, ksPlayerAPI.Session session, ksMultiType[] authArgs) {
			CleanUp();
			// A subclass can veto the attempt; this is reported as ROOM_INITIALIZE_ERROR.
			if (!ConnectionStarted()) {
				ConnectionState = ConnectionStates.DISCONNECTED;
				SetConnectEvent(ConnectStatus.ROOM_INITIALIZE_ERROR, 0);
				return;
			}
			// Scripts re-initialize at the first server frame of this connection.
			m_scriptsInitialized = false;
			m_playerAPISession = session;
            m_authenticationArgs = authArgs;
			m_serverEvents = new ServerEventDispatcher(this);
			m_playerControllerFactory = playerControllerFactory;

			// Every adjuster is reset before a new connection starts.
			for (int i = 0; i < m_timeAdjusters.Count; ++i)
				m_timeAdjusters[i].Initialize();

			ksConnection.Factory connectionFactory;
			if (!m_connectionFactories.TryGetValue(m_protocol, out connectionFactory)) {
				ksLog.Error(this, "Unsupported protocol: " + m_protocol.ToString());
				ConnectionState = ConnectionStates.DISCONNECTED;
				SetConnectEvent(ConnectStatus.UNSUPPORTED_PROTOCOL, 0);
				return;
			}

			// The factory is chosen by Protocol; a null result is treated like an unsupported
			// protocol.
			m_connection = connectionFactory();
			if (m_connection == null) {
				ksLog.Error(this, "Connection factory for protocol " + m_protocol.ToString() + " returned a null connection.");
				ConnectionState = ConnectionStates.DISCONNECTED;
				SetConnectEvent(ConnectStatus.UNSUPPORTED_PROTOCOL, 0);
				return;
			}

			// A new send buffer per connection.
			m_sendBuffer = ksStreamBuffer.Create();

			// Set before the OnDisconnect subscription and the asynchronous Connect, so
			// HandleConnect sees CONNECTING or DISCONNECTING.
			ConnectionState = ConnectionStates.CONNECTING;
			m_connection.OnDisconnect += HandleDisconnect;
			m_connection.Connect(m_roomInfo.Host, m_roomInfo.Port, HandleConnect, null);
		}

		/// <summary>
		/// Has no effect once HandleDisconnect has cleared m_connection or before any Connect.
		/// </summary>
		internal sealed override void Disconnect(bool immediate) {
			if (m_connection != null) {
				// A graceful disconnect of a connected room flushes buffered messages first;
				// immediate disconnects drop them.
				if (!immediate && ConnectionState == ConnectionStates.CONNECTED && m_sendBuffer.Count > 0) {
					m_packetIO.Send(m_sendBuffer, SentPacket);
					m_sendBuffer = ksStreamBuffer.Create();
				}

				// Set before the socket call so HandleConnect and CanCallRPC see DISCONNECTING.
				// HandleDisconnect later moves to DISCONNECTED.
				ConnectionState = ConnectionStates.DISCONNECTING;
				m_connection.Disconnect(immediate);
			}
		}

		/// <summary>
		/// Socket errors without a dedicated status map to UNKNOWN_ERROR.
		/// </summary>
		private ConnectStatus SocketErrorToConnectStatus(SocketError error) {
			switch (error) {
				case SocketError.TimedOut: return ConnectStatus.TIMEOUT;
				case SocketError.ConnectionAborted: return ConnectStatus.ABORTED;
				case SocketError.ConnectionReset: return ConnectStatus.RESET;
				case SocketError.ConnectionRefused: return ConnectStatus.REFUSED;
				default: return ConnectStatus.UNKNOWN_ERROR;
			}
		}

		/// <summary>
		/// Completes the socket connect and starts the protocol by sending the room's session id.
		/// </summary>
		private void HandleConnect(ksConnection connection, SocketError error, object asyncState) {
			// Disconnect was called while the socket was still connecting, so the new connection
			// is closed at once.
			if (ConnectionState == ConnectionStates.DISCONNECTING) {
				connection.Disconnect(true);
				return;
			}

			// A failed socket connect is reported as a connect event with the mapped status.
			if (error != SocketError.Success) {
				ConnectionState = ConnectionStates.DISCONNECTED;
				SetConnectEvent(SocketErrorToConnectStatus(error), 0);
				return;
			}

			// All handlers are registered before Start, so no packet arrives without a handler.
			m_packetIO = new PacketChannel(connection);
			m_packetIO.RegisterHandler(PropertyHeader.PropertyCode.HANDSHAKE, ReceiveHandshake);
			m_packetIO.RegisterHandler(PropertyHeader.PropertyCode.VALIDATE_AUTHENTICATION, ReceiveAuthentication);
			m_packetIO.RegisterHandler(PropertyHeader.PropertyCode.VALIDATE_MODEL, ReceiveValidateModel);
			m_packetIO.RegisterHandler(PropertyHeader.PropertyCode.FRAME, ReceiveFrame);
			m_packetIO.RegisterHandler(PropertyHeader.PropertyCode.PONG, ReceivePong);
			m_packetIO.RegisterHandler(PropertyHeader.PropertyCode.IDLE, ReceiveIdle);
			m_packetIO.Start();

			// The server's handshake reply is handled in ReceiveHandshake.
			ConnectionState = ConnectionStates.HANDSHAKE;

			ksStreamBuffer buffer = ksStreamBuffer.Create();
			m_encoder.WriteSessionId(m_roomInfo.Id, buffer);
			m_packetIO.Send(buffer, SentPacket);
		}

		/// <summary>
		/// Clearing m_connection makes later Disconnect calls no-ops and ReadProgress and
		/// WriteProgress report zeros.
		/// </summary>
		private void HandleDisconnect(ksConnection connection, SocketError error) {
			ConnectionState = ConnectionStates.DISCONNECTED;
			SetDisconnectEvent(SocketErrorToConnectStatus(error));
			m_connection = null;
		}

		/// <summary>
		/// Every buffer sent in this file is released here after the send completes.
		/// </summary>
		private void SentPacket(ksConnection connection, ksStreamBuffer buffer) {
			buffer.Release();
		}

		/// <summary>
		/// The handshake carries the frame decoder setup and the server's timing.
		/// </summary>
		private void ReceiveHandshake(ksConnection connection, ksStreamBuffer buffer) {
			m_frameDecoder = new EntityData(m_decoder.ReadEntity(buffer));
			m_frameDecoder.SetDecodeFrameSections(m_decodeFrameSections);

			// Three compressed values follow in order: frames per sync, then a value and a factor
			// whose product is the server frame delta in microseconds.
			Time.FramesPerSync = (int)m_frameDecoder.ReadCompressedValue();
			// For example, a value of 16667 with factor 1 gives 16667 * 1e-6 ≈ 0.0167 s per server
			// frame.
			Time.ServerUnscaledDelta = (m_frameDecoder.ReadCompressedValue() * m_frameDecoder.ReadCompressedFactor()) * 1e-6f;
			buffer.Release();

			// The client's model checksum goes next; the server's reply is handled in
			// ReceiveValidateModel.
			ConnectionState = ConnectionStates.VALIDATING_MODEL;

			buffer = ksStreamBuffer.Create();
			m_encoder.WriteRawPacket(ksService.ModelChecksum, buffer);
			m_packetIO.Send(buffer, SentPacket);
		}

		/// <summary>
		/// Settles which model the decoder uses, then sends authentication.
		/// </summary>
		private void ReceiveValidateModel(ksConnection connection, ksStreamBuffer buffer) {
			byte[] modelData = m_decoder.ReadOptionalBytes(buffer);
			buffer.Release();

			// Model bytes in the reply replace both the decoder's model and the service's static
			// model; without them the locally loaded model is used.
			if (modelData != null) {
				m_frameDecoder.SetModel(modelData);
				ksService.SetStaticModel(new MemoryStream(modelData), true);
			} else {
				m_frameDecoder.SetModel(ksService.ModelData);
			}

			// The send delay is reset so messages queued after authentication flush on the first
			// connected Update.
			ConnectionState = ConnectionStates.AUTHENTICATING;

			buffer = ksStreamBuffer.Create();
			m_encoder.WritePlayerPacket(m_playerAPISession, m_authenticationArgs, buffer);
			m_packetIO.Send(buffer, SentPacket);
			m_sendPacketsDelay = 0;
            // Authentication arguments are only needed for this one packet.
            m_authenticationArgs = null;
		}

	   /// <summary>
	   /// The reply's Kind is the connect status, AltId the local player id and Id the custom
	   /// status code passed to OnConnect.
	   /// </summary>
	   private void ReceiveAuthentication(ksConnection connection, ksStreamBuffer buffer) {
			var args = m_decoder.ReadRef(buffer);
			buffer.Release();
			// Only a successful reply connects; a refused player is left disconnected.
			ConnectionState = (ConnectStatus)args.Kind == ConnectStatus.SUCCESS ? ConnectionStates.CONNECTED : ConnectionStates.DISCONNECTED;
			// LocalPlayerId is set before players are created, so FindOrCreatePlayer can mark the
			// local one.
			LocalPlayerId = args.AltId;
			SetConnectEvent((ConnectStatus)args.Kind, args.Id);
		}

		/// <summary>
		/// The decoder writes frame contents back into this room through its internal methods.
		/// </summary>
		private void ReceiveFrame(ksConnection connection, ksStreamBuffer buffer) {
			m_frameDecoder.DecodeFrame(buffer, this);
			buffer.Release();
		}

		/// <summary>
		/// m_receivedIdle copies the locally requested idle state, and HandleIdle is scheduled for
		/// the next connected Update only when that state is idle.
		/// </summary>
		private void ReceiveIdle(ksConnection connection, ksStreamBuffer buffer) {
			buffer.Release();
			m_receivedIdle = m_sentIdle;
			m_handleIdle = m_receivedIdle;
		}

		/// <summary>
		/// A nonzero state marks the pong of an RPC ping, whose timestamp waits for Update. State
		/// zero updates Latency immediately.
		/// </summary>
		private void ReceivePong(ksConnection connection, ksStreamBuffer buffer) {
			var pong = m_decoder.ReadState(buffer);
			buffer.Release();
			if (pong.State != 0) {
				m_receivedRPCPing = pong.Timestamp;
			} else {
				UpdateLatency(pong.State, pong.Timestamp, m_pingHistory, ref m_pingIndex, ref m_latency);
			}
		}

		/// <summary>
		/// First event wins until consumed. For example, a failure followed by a success before the
		/// next Update reports only the failure.
		/// </summary>
		private void SetConnectEvent(ConnectStatus status, uint customStatusCode) {
			if (m_connectEvent == null)
				m_connectEvent = new ConnectEvent(status, customStatusCode);
		}
		private void SetDisconnectEvent(ConnectStatus status) {
			if (m_disconnectEvent == null)
				m_disconnectEvent = new DisconnectEvent(status);
		}

		/// <summary>
		/// Runs at the start and end of Update, so an event stored during Update is reported in the
		/// same call.
		/// </summary>
		private void HandleConnectionEvents() {

			// Handle pending connect event.
			if (m_connectEvent != null) {
				// On success the Connected hook runs, the room is marked initialized, the
				// predictor is enabled and permanent entities are loaded, all before OnConnect
				// handlers run.
				if (ConnectionState == ConnectionStates.CONNECTED) {
					Connected();
					m_initialized = true;
					InitializePropertyPredictor();
					InitializePermanentEntities();
				}

				// The event is cleared before handlers run, so a throwing handler does not cause
				// it to be reported again.
				try {
					var evt = m_connectEvent;
					m_connectEvent = null;

					if (OnConnect != null)
						OnConnect(evt.Error, evt.UserError);
				} catch (Exception e) {
					ksExceptionHandler.Handle("Exception caught calling connect handlers.", e);
				}
			}

			// Handle pending disconnect event.
			if (m_disconnectEvent != null) {
				// Disconnect handlers run after connect handlers when both events are pending.
				try {
					var evt = m_disconnectEvent;
					m_disconnectEvent = null;

					if (OnDisconnect != null)
						OnDisconnect(evt.Error);
				} catch (Exception e) {
					ksExceptionHandler.Handle("Exception caught calling disconnect handlers.", e);
				}
			}
		}

		/// <summary>
		/// Only TCP has a diagnosis; other protocols get a message saying it is unsupported.
		/// </summary>
		public sealed override string DiagnoseConnectionFailure() {
			string diagnosis = "";

			switch (m_protocol) {
			case ksConnection.Protocols.TCP:
				diagnosis = ksTCPConnection.DiagnoseConnectionFailure(m_roomInfo.Host, m_roomInfo.Port);
				break;
			default:
				diagnosis = "DiagnoseConnectionFailure() not supported for protocol " + m_protocol.ToString() + ".";
				break;
			}
			return diagnosis;
		}

		/// <summary>
		/// Runs only after a successful connect, so a Predictor assigned before connecting is
		/// enabled here.
		/// </summary>
		private void InitializePropertyPredictor() {
			// Enable the predictor after the local player has been created.
			if (Predictor != null) {
				Predictor.Enabled();
				// If the predictor was enabled (it could have called Detach())
				if (Predictor != null)
					AddSmoothedPropertySync(m_propertySync);
			}
		}

		/// <summary>
		/// Permanent entities come from the subclass, are registered by id and wait for script
		/// initialization at the next server frame.
		/// </summary>
		private void InitializePermanentEntities() {
			LoadPermanentEntities(m_permanentEntities);
			// Iterates backwards so RemoveAt does not skip entries. Among duplicates the last one
			// is kept: ids [3, 7, 3] end as [7, 3].
			for (int i = m_permanentEntities.Count - 1; i >= 0; --i) {
				Entity entity = m_permanentEntities[i];
				// Id 0 is rejected.
				if (entity.Id == 0) {
					ksLog.Warning(this, "Removing permanent entity with id 0.");
					m_permanentEntities.RemoveAt(i);
				} else if (m_permanentEntityMap.ContainsKey(entity.Id)) {
					ksLog.Warning(this, "Removing permanent entity with duplicate id " + entity.Id);
					m_permanentEntities.RemoveAt(i);
				} else {
					m_permanentEntityMap[entity.Id] = entity;
					m_entitiesToInitialize.Add(entity);
					entity.AttachScripts();
				}
			}
		}

		/// <summary>
		/// Per-frame driver. Queued server frames are applied before client time and input, so
		/// scripts see the newest server state.
		/// </summary>
		internal sealed override void Update(float unscaledDeltaTime, float realDeltaTime) {
			try {
				// Dispatches events recorded since the last Update, which may change
				// ConnectionState before the check below.
				HandleConnectionEvents();
				if (m_connectionState == ConnectionStates.CONNECTED) {
					SendPing(realDeltaTime);
					UpdateLatency(1, m_receivedRPCPing, m_rpcPingHistory, ref m_rpcPingIndex, ref m_rpcLatency);

					// Counted once, so updates queued while processing wait for the next Update.
					int updates = m_roomUpdates.Count;

					// Process server frames prior to client
					if (updates > 0) {
						// The total server delta is recomputed from only the frames processed in
						// this call.
						m_serverTotalDeltaTime = 0;
						for (int i = 0; i < updates; ++i) {
							m_roomUpdates.Dequeue().Flush();
							ProcessServerFrame();
							m_serverEvents.DispatchPending();
						}

						// The scale compares real server time to nominal time. For example, two
						// frames totalling 0.04 s with a nominal 0.0167 s delta give 0.04 / 0.0333
						// ≈ 1.2.
						Time.TimeScale = m_serverTotalDeltaTime / (Time.ServerUnscaledDelta * updates);
					}

					// Time advances even on Updates with no server frames.
					SyncTime(unscaledDeltaTime, realDeltaTime);

					if (!IsConnected)
						return;

					// Frame stays zero until the first server frame time is pushed, so no input is
					// sent before then.
					if (Time.Frame == 0)
						return;

					m_input.Updated = true;
					// An interval of zero sends once per Update, using real elapsed time.
					if (m_inputInterval == 0) {
						SendInput(m_sendUnchangedInput);
					} else if (m_inputInterval > 0) {
						// Fixed-step sending: with a 0.0167 s interval and 0.04 s of real time,
						// two sends occur and about 0.0067 s carries to the next Update.
						m_inputTimer += Time.RealDelta;
						// The interval is rechecked inside the loop in case a send changes
						// InputInterval.
						while (m_inputTimer > m_inputInterval && m_inputInterval > 0) {
							m_inputTimer -= m_inputInterval;
							SendInput(m_sendUnchangedInput, m_inputInterval);
						}
					}

					// Smoothed property syncs interpolate toward their server values every client
					// frame.
					for (int i = 0; i < m_smoothedPropertySyncs.Count; ++i)
						m_smoothedPropertySyncs[i].SmoothUpdate();

					// Iterates backwards in case prediction removes objects from the active list.
					// Only objects without a player controller are predicted here.
					for (int i = m_activeSyncObjects.Count - 1; i >= 0; --i) {
						var syncObject = m_activeSyncObjects[i];
						if (syncObject.Entity == null || syncObject.Entity.PlayerController == null) {
							syncObject.UpdateClientState();
							syncObject.PredictProperties();
						}
					}

					// Controlled entities are predicted only when their sync object has a
					// predictor.
					for (int i = 0; i < m_controlledEntities.Count; ++i) {
						var syncObject = m_controlledEntities[i].SyncObject;
						if (syncObject.Predictor != null) {
							syncObject.UpdateClientState();
							syncObject.PredictProperties();
						}
					}

					// Coroutines and scripts run after prediction, so they see predicted values.
					m_coroutineManager.UpdateCoroutines(Time.AdjustedDelta, Time.RealDelta);
					UpdateScripts();

					// Idle is applied after scripts have run for this frame.
					if (m_handleIdle)
						HandleIdle();
				}

				// Buffered messages are flushed at most once per SEND_PACKET_DELAY.
				if (ConnectionState == ConnectionStates.CONNECTED && m_sendBuffer.Count > 0) {
					m_sendPacketsDelay -= realDeltaTime;
					// The delay starts at zero after authentication, so the first buffered batch
					// goes out at once.
					if (m_sendPacketsDelay <= 0) {
						m_packetIO.Send(m_sendBuffer, SentPacket);
						m_sendBuffer = ksStreamBuffer.Create();
						// Adding the delay rather than resetting it keeps the average near 60
						// flushes per second despite uneven frame times.
						m_sendPacketsDelay += SEND_PACKET_DELAY;
					}
				}
				// Reports events raised during this Update, such as a disconnect triggered inside
				// the frame.
				HandleConnectionEvents();
			} catch (Exception e) {
				ksLog.Error(this, "Exception caught processing ksBaseRoom.Update", e);
			}
		}

		/// <summary>
		/// Applies one decoded server frame to client state and scripts.
		/// </summary>
		private void ProcessServerFrame() {
			// Active sync objects take their server state for the current frame before smoothed
			// syncs update.
			for (int i = 0; i < m_activeSyncObjects.Count; ++i)
				m_activeSyncObjects[i].UpdateServerState(Time.Frame);

			for (int i = 0; i < m_smoothedPropertySyncs.Count; ++i)
				m_smoothedPropertySyncs[i].ServerUpdate();

			// Room scripts initialize before any entity scripts in the loop below.
			if (!m_scriptsInitialized) {
				m_scriptsInitialized = true;
				InitializeScripts();
			}

			// Spawns are announced only after their frame's server state has been applied.
			if (m_entitiesToInitialize.Count > 0) {
				for (int i = 0; i < m_entitiesToInitialize.Count; ++i) {
					Entity entity = m_entitiesToInitialize[i];
					entity.InitializeScripts();
					if (OnSpawnEntity != null) {
						// Each spawn handler call is guarded separately, so one failure does not
						// block the other entities.
						try {
							OnSpawnEntity(entity);
						} catch (Exception e) {
							ksExceptionHandler.Handle("Exception caught calling spawn entity handlers. for type '"+entity.Type+"'.", e);
						}
					}
				}
				m_entitiesToInitialize.Clear();
			}
		}

		/// <summary>
		/// Clamped at zero, so extra acknowledgements never make the count negative.
		/// </summary>
		internal sealed override void AcknowledgeInput(int numAcknowledgements) {
			m_pendingInputAcknowledgements = Math.Max(0, m_pendingInputAcknowledgements - numAcknowledgements);
		}

		/// <summary>
		/// RPCs are encoded into the send buffer and go out with the next flush; they are dropped
		/// with a warning when the room cannot send.
		/// </summary>
		public void CallRPC(uint rpcId, params ksMultiType[] arguments) {
			if (!CanCallRPC())
				return;
			m_encoder.WriteRoomRpc(rpcId, arguments, m_sendBuffer);
		}

		internal sealed override void CallEntityRPC(uint entityId, uint rpcId, params ksMultiType[] arguments) {
			if (!CanCallRPC())
				return;
			m_encoder.WriteEntityRpc(entityId, rpcId, arguments, m_sendBuffer);
		}

		/// <summary>
		/// Sends one RPC addressed to several entities.
		/// </summary>
		internal void CallBatchRPC(IEnumerable<Entity> entities, uint rpcId, params ksMultiType[] arguments) {
			if (!CanCallRPC())
				return;
			m_encoder.WriteBatchRpc(entities.Cast<ksIEntity>(), rpcId, arguments, m_sendBuffer);
		}

		/// <summary>
		/// Records one server frame's time.
		/// </summary>
		internal sealed override void PushTime(ulong serverTime, float serverDeltaTime, ulong frame) {
			// ServerTime is set from the previous frame's value, so it lags one frame behind; the
			// first frame only records the time.
			if (m_serverTime > 0)
				Time.ServerTime = m_serverTime * 1e-6;
			m_serverTime = serverTime;
			m_serverTotalDeltaTime += serverDeltaTime;
			Time.Frame = frame;
			// The per-frame scale, e.g. a 0.0333 s delta over a nominal 0.0167 s gives 2.0; Update
			// later overwrites it with the average over processed frames.
			Time.TimeScale = serverDeltaTime / Time.ServerUnscaledDelta;

			// This is primarily for the ksTimeKeeper so that it can track added server delta,
			// not to adjust server time.  However, adding extra server time does change notion of local
			// server time since it just added server time ahead of what is reported.  Hence, by incorporating
			// it here, it expands the window it can operate on as these are the deltas for the server updates
			// just received.
			for (int i = 0; i < m_timeAdjusters.Count; ++i)
				m_timeAdjusters[i].OnServerUpdate(Time.ServerUnscaledDelta, frame);
		}

		/// <summary>
		/// DISCONNECTING passes the IsConnected check, hence the second check.
		/// </summary>
		private bool CanCallRPC() {
			if (!IsConnected) {
				if (!m_suppressCannotCallRPCWarning)
					ksLog.Warning(this, "Cannot call RPC on disconnected room.");
				return false;
			}

			// A room that is closing refuses RPCs so nothing is added to a buffer that may never
			// be flushed.
			if (IsDisconnecting) {
				if (!m_suppressCannotCallRPCWarning)
					ksLog.Warning(this, "Cannot call RPC on disconnecting room.");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Advances client time by the client frame delta.
		/// </summary>
		private void SyncTime(float unscaledDeltaTime, float realDeltaTime) {
			ApplyServerTimeScale(Time.TimeScale);

			// Scaled time follows the server rate: a 0.016 s frame at scale 1.2 adds 0.0192 s.
			float deltaTime = unscaledDeltaTime * Time.TimeScale;
			Time.Time += deltaTime;
			Time.UnscaledDelta = unscaledDeltaTime;
			Time.RealTime += realDeltaTime;
			Time.RealDelta = realDeltaTime;

			// Each adjuster receives the previous adjuster's result along with the raw delta.
			float adjustedUnscaledDelta = unscaledDeltaTime;
			for (int i = 0; i < m_timeAdjusters.Count; ++i)
				adjustedUnscaledDelta = m_timeAdjusters[i].OnClientUpdate(adjustedUnscaledDelta, unscaledDeltaTime);

			Time.AdjustedUnscaledDelta = adjustedUnscaledDelta;
		}

		/// <summary>
		/// The cast assumes entity is of this room's Entity type.
		/// </summary>
		internal sealed override void AddControlledEntity(ksBaseEntity entity) {
			if (!m_controlledEntities.Contains((Entity)entity))
				m_controlledEntities.Add((Entity)entity);
		}

		internal sealed override void RemoveControlledEntity(ksBaseEntity entity) {
			m_controlledEntities.Remove((Entity)entity);
		}

		/// <summary>
		/// Returns true only for a newly created player. Otherwise player is set to the existing
		/// one, whether still pending or already activated.
		/// </summary>
		internal sealed override bool FindOrCreatePlayer(uint playerId, out ksBasePlayer player) {
			// Already created.
			player = m_newPlayerMap.Get(playerId, null);
			if (player != null)
				return false;

			player = m_playerMap.Get(playerId, null);
			if (player != null)
				return false;

			// Ids are compared with the id from authentication to mark the local player.
			player = CreatePlayer(playerId);
			player.IsLocal = (playerId == m_localPlayerId);
			m_newPlayerMap[playerId] = (Player)player;
			return true;
		}

		/// <summary>
		/// Moves a pending player into the live collections and attaches its scripts; ids that are
		/// not pending are ignored.
		/// </summary>
		internal sealed override void ActivatePlayer(uint playerId) {
			Player player;
			// Join handlers are not raised here; InvokePlayerJoin does that separately.
			if (m_newPlayerMap.TryGetValue(playerId, out player)) {
				m_playerMap[player.Id] = player;
				m_newPlayerMap.Remove(player.Id, player);
				player.BaseRoom = this;
				if (player.IsLocal)
					m_localPlayer = player;

				m_players.Add(player);
				LoadPlayerScripts(player);
			}
		}

		/// <summary>
		/// Only activated players can join; scripts initialize before OnPlayerJoin handlers run.
		/// </summary>
		internal sealed override void InvokePlayerJoin(uint playerId) {
			var player = GetPlayer(playerId);
			if (player == null)
				return;

			player.InitializeScripts();

			if (OnPlayerJoin != null) {
				try {
					OnPlayerJoin(player);
				} catch (Exception e) {
					ksExceptionHandler.Handle("Exception caught calling player join handlers.", e);
				}
			}
		}

		/// <summary>
		/// Requires a server state and the INVALID state, so each sync object is activated at most
		/// once.
		/// </summary>
		internal sealed override bool ActivateSyncObject(SyncObject syncObject) {
			if (syncObject.ServerState == null || syncObject.State != SyncObject.States.INVALID)
				return false;

			// The sync object is initialized with the controller factory and registered by id
			// before its entity is created.
			syncObject.Initialize(PlayerControllerFactory);
			m_objectMap[syncObject.Id] = syncObject;

			// Create the entity, uninitialized.
			Entity entity = CreateEntity();
			syncObject.Entity = entity;
			entity.SyncObject = syncObject;
			entity.PropertySync = syncObject.PropertySync;
			// The entity's Index is its slot in m_dynamicEntities, which DestroySyncObject relies
			// on.
			entity.Index = m_dynamicEntities.Count;
			m_dynamicEntities.Add(entity);
			m_entitiesToInitialize.Add(entity);

			// Initialize the client side entity.
			entity.Initialize(syncObject.Id, syncObject.Type, syncObject.ServerState, this);

			return true;
		}

		/// <summary>
		/// Pending players are removed silently. Activated players raise OnPlayerLeave, then
		/// InvokeOnLeave, Destroy and CleanUp.
		/// </summary>
		internal sealed override void DestroyPlayer(uint playerId) {
			Player player;
			player = default(Player);
			// A player that never activated gets no leave events because no join was raised for
			// it.
			if (m_newPlayerMap.TryGetValue(playerId, out player)) {
				m_newPlayerMap.Remove(playerId);
				m_players.Remove(player);
				player.Destroy();
				player.CleanUp();
				if (player == m_localPlayer)
					m_localPlayer = default(Player);
			} else if (m_playerMap.TryGetValue(playerId, out player)) {
				// The player is removed from both collections before handlers run, so GetPlayer no
				// longer finds it inside OnPlayerLeave.
				m_playerMap.Remove(player.Id);
				m_players.Remove(player);
				// Handler exceptions are caught so the player's own leave and destroy steps still
				// run.
				if (OnPlayerLeave != null) {
					try {
						OnPlayerLeave(player);
					} catch (Exception e) {
						ksExceptionHandler.Handle("Exception caught calling player leave handlers.", e);
					}
				}
				player.InvokeOnLeave();
				player.Destroy();
				player.CleanUp();
				if (player == m_localPlayer)
					m_localPlayer = default(Player);
			}
		}

		/// <summary>
		/// Does nothing for a sync object without an entity.
		/// </summary>
		internal sealed override void DestroySyncObject(SyncObject syncObject, bool isSyncGroupRemoval = false) {
			var entity = (Entity)syncObject.Entity;
			if (entity != null) {
				entity.IsDestroyed = true;

				// An entity still queued for initialization was never announced, so it is dropped
				// without destroy events.
				if (!m_entitiesToInitialize.Remove(entity)) {
					if (OnDestroyEntity != null) {
						try {
							OnDestroyEntity(entity);
						} catch (Exception e) {
							ksExceptionHandler.Handle("Exception caught calling destroy entity handlers for type '"+entity.Type+"'.", e);
						}
					}
					entity.InvokeDestroy(isSyncGroupRemoval);
				}

				// Swap-remove: with [A, B, C], destroying A moves C to index 0, giving [C, B] with
				// C.Index = 0.
				if (entity.Index != m_dynamicEntities.Count - 1) {
					Entity lastEntity = m_dynamicEntities[m_dynamicEntities.Count - 1];
					lastEntity.Index = entity.Index;
					m_dynamicEntities[entity.Index] = lastEntity;
				}
				m_dynamicEntities.RemoveAt(m_dynamicEntities.Count - 1);

				// The sync object is also removed from the id map and the active list before it is
				// marked destroyed.
				m_objectMap.Remove(syncObject.Id);
				RemoveActiveSyncObject(syncObject);

				// DESTROYED is set before Destroy is called on the sync object.
				syncObject.State = SyncObject.States.DESTROYED;
				syncObject.Destroy(isSyncGroupRemoval);
			}
		}

		/// <summary>
		/// Index below zero means the object is not yet in the list, so repeated adds are ignored.
		/// </summary>
		internal sealed override void AddActiveSyncObject(SyncObject syncObject) {
			if (syncObject.Index < 0) {
				syncObject.Index = m_activeSyncObjects.Count;
				m_activeSyncObjects.Add(syncObject);
			}
		}

		/// <summary>
		/// Same swap-remove as for dynamic entities; the removed object's Index becomes -1.
		/// </summary>
		internal sealed override void RemoveActiveSyncObject(SyncObject syncObject) {
			if (syncObject.Index >= 0) {
				if (syncObject.Index != m_activeSyncObjects.Count - 1) {
					SyncObject lastObject = m_activeSyncObjects[m_activeSyncObjects.Count - 1];
					lastObject.Index = syncObject.Index;
					m_activeSyncObjects[syncObject.Index] = lastObject;
				}

				m_activeSyncObjects.RemoveAt(m_activeSyncObjects.Count - 1);
				syncObject.Index = -1;
			}
		}

		/// <summary>
		/// Registered handlers run first, then InvokeRPC. A warning is logged only if neither
		/// handled the id.
		/// </summary>
		internal sealed override void ExecuteRoomRPC(uint rpcId, ksMultiType[] rpcArgs) {

			var handlers = m_rpcEventMap.GetHandlers(rpcId);

			try {
				// A throwing handler stops the remaining handlers and InvokeRPC for this call.
				bool called = (handlers.Count > 0);
				if (called)
					foreach (var handler in handlers)
						handler(rpcArgs);

				called |= InvokeRPC(rpcId, rpcArgs);

				if (!called)
					ksLog.Warning(this, "Server tried to call RPC with id " + rpcId + " on room " + Id + " (" + m_roomInfo.Type + "), but no event handlers are registered with that id.");

			} catch (TargetInvocationException e) {
				// TargetInvocationException is unwrapped so the handler's own exception is
				// reported.
				ksExceptionHandler.Handle("Exception caught while calling room RPC handlers for RPC with id "+rpcId, e.InnerException);
			} catch (Exception e) {
				ksExceptionHandler.Handle("Exception caught while calling room RPC handlers for RPC with id "+rpcId, e);
			}
		}

		/// <summary>
		/// RPCs for unknown entity ids are ignored.
		/// </summary>
		internal sealed override void ExecuteEntityRPC(uint entityId, uint rpcId, ksMultiType[] rpcArgs) {
			Entity entity = GetEntity(entityId);
			if (entity != null)
				entity.ExecuteRPC(rpcId, rpcArgs);
		}

		/// <summary>
		/// Same Index bookkeeping as active sync objects; a repeated add is ignored.
		/// </summary>
		internal sealed override void AddSmoothedPropertySync(PropertySync propertySync) {
			if (propertySync.Index < 0) {
				propertySync.Index = m_smoothedPropertySyncs.Count;
				m_smoothedPropertySyncs.Add(propertySync);
			}
		}

		/// <summary>
		/// Swap-remove keyed by each PropertySync's stored Index.
		/// </summary>
		internal override void RemoveSmoothedPropertySync(PropertySync propertySync) {
			if (propertySync.Index >= 0) {
				if (propertySync.Index != m_smoothedPropertySyncs.Count - 1) {
					// Swap the last active sync object with the one being removed.
					PropertySync lastPropertySync = m_smoothedPropertySyncs[m_smoothedPropertySyncs.Count - 1];
					lastPropertySync.Index = propertySync.Index;
					m_smoothedPropertySyncs[lastPropertySync.Index] = lastPropertySync;
				}
				m_smoothedPropertySyncs.RemoveAt(m_smoothedPropertySyncs.Count - 1);
				propertySync.Index = -1;
			}
		}

		/// <summary>
		/// Applies one frame's property values to a sync object; null input is ignored.
		/// </summary>
		internal override void UpdateEntityProperties(SyncObject syncObject, KeyValuePair<uint, ksMultiType>[] updates, ulong frameNum) {
			if (syncObject == null || updates == null)
				return;
			for (int i = 0; i < updates.Length; ++i) {
				var property = updates[i];
				// For each property the sync object accepts, the frame is recorded and, with a
				// predictor, the object joins the active list.
				if (syncObject.PushProperty(property.Key, property.Value)) {
					syncObject.LastUpdateFrame = frameNum;
					if (syncObject.Predictor != null)
						AddActiveSyncObject(syncObject);
				}
			}
		}

		/// <summary>
		/// Every PING_DELAY seconds a time-sync packet is sent directly, bypassing the send buffer.
		/// </summary>
		private void SendPing(float delta) {
			m_pingDelay -= delta;
			if (m_pingDelay <= 0) {
				m_pingDelay += PING_DELAY;
				ksStreamBuffer buffer = ksStreamBuffer.Create();
				m_encoder.WriteTimeSync(buffer, false);
				m_packetIO.Send(buffer, SentPacket);

				// An RPC ping is queued in the send buffer only when the previous one has been
				// answered.
				if (m_canSendRPCPing) {
					m_canSendRPCPing = false;
					m_encoder.WriteTimeSync(m_sendBuffer, true);
				}
			}
		}

		/// <summary>
		/// type 1 marks RPC ping samples; other values mark direct ping samples.
		/// </summary>
		private void UpdateLatency(byte type, long time, long[] history, ref int index, ref int latency) {
			// A zero or negative timestamp means no pong is waiting.
			if (time <= 0)
				return;

			// The slot advances before writing, wrapping after 20 samples.
			index = (index + 1) % history.Length;
			history[index] = DateTime.Now.Ticks - time;

			long totalTicks = 0;
			long numValues = 0;
			// Only positive samples count, so slots not yet filled are skipped.
			for (int historyIndex = 0; historyIndex < history.Length; ++historyIndex) {
				if (history[historyIndex] > 0) {
					totalTicks += history[historyIndex];
					numValues++;
				}
			}

			// Average in milliseconds: samples of 500000 and 700000 ticks give 1200000 / (2 *
			// 10000) = 60 ms.
			latency = (numValues <= 0) ? -1 : (int)(totalTicks / (numValues * TimeSpan.TicksPerMillisecond));

			// After an RPC pong is processed, the stored timestamp is cleared and the next RPC
			// ping may be sent.
			if (type == 1) {
				m_receivedRPCPing = 0;
				m_canSendRPCPing = true;
			}
		}

        /// <summary>
        /// Both obsolete members keep their signatures but do nothing; prediction is configured
        /// through the predictor.
        /// </summary>
        [Obsolete("Smoothed properties are configured by the predictor instead.")]
        public void SetPredictionBehaviour(uint propertyId, ksPredictionBehaviour behaviour) { }

        [Obsolete("Use Predictor.IsPredictedProperty(propertyId) instead.")]
        public ksPredictionBehaviour GetPredictionBehaviour(uint propertyId) { return default(ksPredictionBehaviour); }

		/// <summary>
		/// Returns the server-side value of a room property.
		/// </summary>
		public ksMultiType GetPropertyServerValue(uint propertyId) { return PropertySync.GetPropertyServerValue(propertyId); }

		/// <summary>
		/// When idle is confirmed, the room drops all dynamic entities and players.
		/// </summary>
		private void HandleIdle() {
			// Destroy all objects on the client.
			if (m_receivedIdle) {
				// Iterates backwards because DestroySyncObject swap-removes from this list.
				for (int i = m_dynamicEntities.Count - 1; i >= 0; --i)
					DestroySyncObject(m_dynamicEntities[i].SyncObject, true);

				// Each activated player gets OnPlayerLeave and InvokeOnLeave before being
				// destroyed; the list is cleared afterwards.
				for (int i = 0; i < m_players.Count; ++i) {
					var player = m_players[i];
					m_playerMap.Remove(player.Id);
					if (OnPlayerLeave != null) {
						try {
							OnPlayerLeave(player);
						} catch (Exception e) {
							ksExceptionHandler.Handle("Exception caught calling player leave handlers.", e);
						}
					}
					player.InvokeOnLeave();
					player.Destroy();
					player.CleanUp();
				}
				m_players.Clear();
				m_localPlayer = default(Player);
				// Pending players are destroyed without leave events, as in DestroyPlayer.
				m_newPlayerMap.ForEachThenClear(pair => {
					pair.Value.Destroy();
					pair.Value.CleanUp();
					return true;
				});

				// Only the room PropertySync stays registered for smoothing, at index 0, if it was
				// registered before.
				m_smoothedPropertySyncs.Clear();
				if (m_propertySync.Index >= 0) {
					m_propertySync.Index = 0;
					m_smoothedPropertySyncs.Add(m_propertySync);
				}
			}

			m_handleIdle = false;
		}

		/// <summary>
		/// The getter returns the requested state, not the server's reply.
		/// </summary>
		public sealed override bool IsIdle {
			get { return m_sentIdle; }
			set {
				// Changes are made only while connected and only when the value differs; a
				// keepalive carries the change on the next flush.
				if (IsConnected && value != m_sentIdle) {
					m_sentIdle = value;
					m_idleTime = Time.RealTime;
					m_encoder.WriteKeepAlive(m_sendBuffer);
				}
			}
		}

		/// <summary>
		/// Negative infinity while not idle; otherwise seconds of real time since idle was
		/// requested.
		/// </summary>
		public sealed override double IdleTime { get { return (!m_sentIdle)?Double.NegativeInfinity:(Time.RealTime - m_idleTime); } }

		/// <summary>
		/// Iterates backwards because DestroySyncObject swap-removes from m_dynamicEntities.
		/// </summary>
		internal sealed override void RemoveSyncGroups(HashSet<uint> syncGroups) {
			for (int i = m_dynamicEntities.Count - 1; i >= 0; --i) {
				SyncObject syncObject = m_dynamicEntities[i].SyncObject;
				if (syncGroups.Contains(syncObject.SyncGroup))
					DestroySyncObject(syncObject, true);
			}
		}

		/// <summary>
		/// Read by Connect to choose the connection factory; changes are refused with a warning
		/// while connected or connecting.
		/// </summary>
		public sealed override ksConnection.Protocols Protocol {
			get { return m_protocol; }
			set {
				if (IsConnected || IsConnecting)
					ksLog.Warning(this, "Protocol cannot be set while a room is connected.");
				else
					m_protocol = value;
			}
		}

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents the current <see cref="VALSANO.Reactor.Client.ksBaseRoom`2"/>.
		/// </summary>
		public override string ToString() { return "(room id: " + Id + ", type: '" + m_roomInfo.Type + "', scene: '" + m_roomInfo.Scene + "')"; }

		/// <summary>
		/// Called when a player has joined the room. This occurs after the player has been created
		/// and after entity events occur for any existing entities.
		/// </summary>
		public delegate void PlayerJoinHandler(Player player);

		/// <summary>
		/// Called when a player leaves the room.
		/// </summary>
		public delegate void PlayerLeaveHandler(Player player);

		/// <summary>
		/// Called as part of the delta update when a new synced object enters the vicinity.
		/// </summary>
		public delegate void SpawnEntityHandler(Entity entity);

		/// <summary>
		/// Called when SyncObject goes out of scope. This is not called as entities
		/// are destroyed at the end of the world.
		/// </summary>
		public delegate void DestroyEntityHandler(Entity entity);
	}
}
