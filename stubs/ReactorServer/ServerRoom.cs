/*
 * Part of the game-server stand-in (see Program.cs): the room. It attaches the scripts of the
 * scripts assembly, spawns and destroys entities, lets players join and leave, queues the RPCs
 * that scripts call for the next frame, and steps scripts, coroutines and physics.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using VALSANO.Reactor;
using VALSANO.Reactor.Server;
using VALSANO.Reactor.Server.PhysX;

namespace ReactorServer
{
    public class ServerRoom : ksIServerRoom
    {
        /// <summary>An RPC for the next frame: to a room (no entities), an entity or a batch of entities.</summary>
        internal class RpcCall
        {
            public IList<ksIServerPlayer> Players;
            public uint[] EntityIds;
            public bool Batch;
            public uint RpcId;
            public ksMultiType[] Args;
        }

        private static readonly object s_physicsLock = new object();
        private static bool s_physicsStarted;
        private readonly Settings m_settings;
        private readonly Assembly m_scripts;
        private readonly Action<string> m_log;
        private readonly List<ksIServerEntity> m_entities = new List<ksIServerEntity>();
        private readonly List<ksIServerEntity> m_permanentEntities = new List<ksIServerEntity>();
        private readonly List<ksIServerPlayer> m_players = new List<ksIServerPlayer>();
        private readonly List<pxScene> m_scenes = new List<pxScene>();
        private readonly ServerPhysics m_physics;
        private uint m_lastEntityId;
        private uint m_lastPlayerId;
        /// <summary>What changed since the last frame was sent.</summary>
        internal readonly HashSet<uint> DirtyProperties = new HashSet<uint>();
        internal readonly List<uint> DestroyedEntities = new List<uint>();
        internal readonly List<uint> LeftPlayers = new List<uint>();
        internal readonly List<RpcCall> RPCs = new List<RpcCall>();

        public ServerRoom(Settings settings, Assembly scripts, Action<string> log)
        {
            m_settings = settings;
            m_scripts = scripts;
            m_log = log;
            Time = new ksServerTime();
            Time.FramesPerSync = 1;
            Properties = new ksPropertyMap();
            Properties.OnSet = (propertyId, value) => DirtyProperties.Add(propertyId);
            Scripts = new ksScriptList<ksIServerRoom, ksServerRoomScript>(this);
            if (settings.Physics)
            {
                lock (s_physicsLock)
                {
                    if (!s_physicsStarted)
                        pxPhysics.Initialize(null, 0, 1);
                    s_physicsStarted = true;
                }
                AddPhysXScene(new pxScene(), true);
                m_physics = new ServerPhysics(DefaultPhysXScene);
            }
        }

        /// <summary>Registers the scripts' RPCs and attaches and initializes each room script type.</summary>
        internal void Start()
        {
            ksRPCManager<ksRPCAttribute>.Instance.RegisterAssemblyRPCs(m_scripts);
            foreach (Type type in ScriptTypes(typeof(ksServerRoomScript)))
                Scripts.Attach((ksServerRoomScript)Activator.CreateInstance(type));
            Scripts.InitializeAll();
        }

        private IEnumerable<Type> ScriptTypes(Type baseType)
        {
            if (m_scripts == null)
                yield break;
            foreach (Type type in m_scripts.GetTypes())
            {
                if (!type.IsAbstract && baseType.IsAssignableFrom(type))
                    yield return type;
            }
        }

        public uint Id { get { return 1; } }
        public ksServerTime Time { get; }
        public string Type { get { return m_settings.RoomType; } }
        public string Scene { get { return m_settings.Scene; } }
        public bool IsShuttingDown { get; private set; }
        public bool IsPublic { get; set; } = true;
        public ksJSON PublicData { get; set; } = new ksJSON();
        public ksHashSet<string> PublicTags { get; } = new ksHashSet<string>();
        public ksBaseServerPhysics Physics { get { return m_physics; } }
        public ksConstList<pxScene> PhysXScenes { get { return new ksConstList<pxScene>(m_scenes); } }
        public int DefaultPhysXSceneIndex { get; set; } = -1;
        public pxScene DefaultPhysXScene
        {
            get { return DefaultPhysXSceneIndex >= 0 && DefaultPhysXSceneIndex < m_scenes.Count ? m_scenes[DefaultPhysXSceneIndex] : null; }
        }

        public void AddPhysXScene(pxScene scene, bool setAsDefault)
        {
            if (!m_scenes.Contains(scene))
                m_scenes.Add(scene);
            if (setAsDefault)
                DefaultPhysXSceneIndex = m_scenes.IndexOf(scene);
        }

        public void RemovePhysXScene(pxScene scene)
        {
            pxScene defaultScene = DefaultPhysXScene;
            m_scenes.Remove(scene);
            DefaultPhysXSceneIndex = m_scenes.IndexOf(defaultScene);
        }

        public ksICluster Cluster { get; } = new Cluster();
        public ksPropertyMap Properties { get; }
        public ksScriptList<ksIServerRoom, ksServerRoomScript> Scripts { get; }
        public ksConstList<ksIServerEntity> DynamicEntities { get { return new ksConstList<ksIServerEntity>(m_entities); } }
        public ksConstList<ksIServerEntity> PermanentEntities { get { return new ksConstList<ksIServerEntity>(m_permanentEntities); } }
        public ksMultiList<ksIServerEntity> Entities { get { return new ksMultiList<ksIServerEntity>(m_entities, m_permanentEntities); } }
        public ksConstList<ksIServerPlayer> Players { get { return new ksConstList<ksIServerPlayer>(m_players); } }
        public int ConnectedPlayerCount { get { return m_players.Count; } }
        public int VirtualPlayerCount { get { return 0; } }
        public ksOrderedEvents<ksServerEvents.UpdateHandler> OnUpdate { get; } = new ksOrderedEvents<ksServerEvents.UpdateHandler>();
        public ksCoroutineManager Coroutines { get; } = new ksCoroutineManager();
        public ksEventMap<ksServerEvents.RPCHandler> OnRPC { get; } = new ksEventMap<ksServerEvents.RPCHandler>();
        public bool SkipFrameUpdates { get; set; }
        public bool ParallelControllerUpdates { get; set; }

        public void RegisterRPC(uint rpcId, ksServerEvents.RPCHandler rpcHandler) { OnRPC[rpcId] += rpcHandler; }
        public void UnregisterRPC(uint rpcId, ksServerEvents.RPCHandler rpcHandler) { OnRPC[rpcId] -= rpcHandler; }
        public void CallRPC(uint rpcId, params ksMultiType[] arguments) { QueueRPC(null, null, false, rpcId, arguments); }
        public void CallRPC(ksIServerPlayer player, uint rpcId, params ksMultiType[] arguments) { QueueRPC(new[] { player }, null, false, rpcId, arguments); }
        public void CallRPC(IList<ksIServerPlayer> players, uint rpcId, params ksMultiType[] arguments) { QueueRPC(players, null, false, rpcId, arguments); }
        public void CallBatchRPC(uint rpcId, IList<ksIServerEntity> entities, params ksMultiType[] arguments) { CallBatchRPC((IList<ksIServerPlayer>)null, rpcId, entities, arguments); }
        public void CallBatchRPC(ksIServerPlayer player, uint rpcId, IList<ksIServerEntity> entities, params ksMultiType[] arguments) { CallBatchRPC(new[] { player }, rpcId, entities, arguments); }
        public void CallBatchRPC(IList<ksIServerPlayer> players, uint rpcId, IList<ksIServerEntity> entities, params ksMultiType[] arguments)
        {
            uint[] ids = new uint[entities.Count];
            for (int i = 0; i < ids.Length; i++)
                ids[i] = entities[i].Id;
            QueueRPC(players, ids, true, rpcId, arguments);
        }

        internal void QueueRPC(IList<ksIServerPlayer> players, uint[] entityIds, bool batch, uint rpcId, ksMultiType[] arguments)
        {
            RPCs.Add(new RpcCall { Players = players, EntityIds = entityIds, Batch = batch, RpcId = rpcId, Args = arguments });
        }

        /// <summary>Hands a client's RPC to the room's or the entity's handlers and scripts.</summary>
        internal void ReceiveRPC(ServerPlayer player, uint entityId, uint rpcId, ksMultiType[] args)
        {
            m_log("RPC " + rpcId + (entityId == 0 ? " to the room" : " to entity " + entityId) + " from player " + player.Id);
            if (entityId == 0)
            {
                foreach (ksServerEvents.RPCHandler handler in OnRPC.GetHandlers(rpcId))
                    handler(player, args);
                foreach (ksServerRoomScript script in Scripts)
                    ksRPCManager<ksRPCAttribute>.Instance.InvokeRPC<ksIServerPlayer>(rpcId, script, script.InstanceType, player, args);
                return;
            }
            ServerEntity entity = GetEntity(entityId) as ServerEntity;
            if (entity == null)
                return;
            foreach (ksServerEvents.RPCHandler handler in entity.OnRPC.GetHandlers(rpcId))
                handler(player, args);
            foreach (ksServerEntityScript script in entity.Scripts)
                ksRPCManager<ksRPCAttribute>.Instance.InvokeRPC<ksIServerPlayer>(rpcId, script, script.InstanceType, player, args);
        }

        public ksIServerEntity SpawnEntity() { return SpawnEntity(null); }
        public ksIServerEntity SpawnEntity(string type) { return SpawnEntity(type, ksVector3.Zero); }
        public ksIServerEntity SpawnEntity(string type, ksVector3 position) { return SpawnEntity(type, position, ksQuaternion.Identity); }
        public ksIServerEntity SpawnEntity(string type, ksVector3 position, ksQuaternion rotation) { return SpawnEntity(type, position, rotation, ksVector3.One); }
        public ksIServerEntity SpawnEntity(string type, ksVector2 position) { return SpawnEntity(type, position, 0f); }
        public ksIServerEntity SpawnEntity(string type, ksVector2 position, float rotation) { return SpawnEntity(type, position, rotation, ksVector2.One); }
        public ksIServerEntity SpawnEntity(string type, ksVector2 position, float rotation, ksVector2 scale)
        {
            return SpawnEntity(type, new ksVector3(position.X, position.Y, 0f), ksQuaternion.FromAxisAngle(new ksVector3(0f, 0f, 1f), rotation),
                new ksVector3(scale.X, scale.Y, 1f));
        }

        /// <summary>Spawns an entity with the entity scripts that the settings give its type.</summary>
        public ksIServerEntity SpawnEntity(string type, ksVector3 position, ksQuaternion rotation, ksVector3 scale)
        {
            ServerEntity entity = new ServerEntity(this, ++m_lastEntityId, type);
            entity.Transform.Position = position;
            entity.Transform.Rotation = rotation;
            entity.Transform.Scale = scale;
            m_entities.Add(entity);
            List<string> scriptNames;
            if (type != null && m_settings.EntityScripts.TryGetValue(type, out scriptNames))
            {
                foreach (string name in scriptNames)
                {
                    foreach (Type scriptType in ScriptTypes(typeof(ksServerEntityScript)))
                    {
                        if (scriptType.Name == name || scriptType.FullName == name)
                            entity.Scripts.Attach((ksServerEntityScript)Activator.CreateInstance(scriptType));
                    }
                }
            }
            entity.Scripts.InitializeAll();
            OnSpawnEntity?.Invoke(entity);
            return entity;
        }

        public List<ksIServerEntity> SpawnCollection(string type) { throw new NotSupportedException(); }
        public List<ksIServerEntity> SpawnCollection(string type, ksVector3 position) { throw new NotSupportedException(); }
        public List<ksIServerEntity> SpawnCollection(string type, ksVector3 position, ksQuaternion rotation) { throw new NotSupportedException(); }
        public List<ksIServerEntity> SpawnCollection(string type, ksVector3 position, ksQuaternion rotation, ksVector3 scale) { throw new NotSupportedException(); }
        public List<ksIServerEntity> SpawnCollection(string type, ksVector2 position) { throw new NotSupportedException(); }
        public List<ksIServerEntity> SpawnCollection(string type, ksVector2 position, float rotation) { throw new NotSupportedException(); }
        public List<ksIServerEntity> SpawnCollection(string type, ksVector2 position, float rotation, ksVector2 scale) { throw new NotSupportedException(); }

        public ksIServerEntity GetEntity(uint entityId)
        {
            return m_entities.Find(entity => entity.Id == entityId);
        }

        public ksIServerPlayer GetPlayer(uint playerId)
        {
            return m_players.Find(player => player.Id == playerId);
        }

        internal void RemoveEntity(ServerEntity entity)
        {
            m_entities.Remove(entity);
            DestroyedEntities.Add(entity.Id);
            OnDestroyEntity?.Invoke(entity);
        }

        internal ServerPlayer CreatePlayer(Link link)
        {
            return new ServerPlayer(this, ++m_lastPlayerId, link);
        }

        /// <summary>The first non-zero code of the room scripts' Authenticate, or 0 to let the player in.</summary>
        internal uint Authenticate(ServerPlayer player, ksMultiType[] args)
        {
            foreach (ksServerRoomScript script in Scripts)
            {
                uint code = script.Authenticate(player, args);
                if (code != 0)
                    return code;
            }
            return 0;
        }

        internal void AddPlayer(ServerPlayer player)
        {
            foreach (Type type in ScriptTypes(typeof(ksServerPlayerScript)))
                player.Scripts.Attach((ksServerPlayerScript)Activator.CreateInstance(type));
            player.Scripts.InitializeAll();
            m_players.Add(player);
            m_log("Player " + player.Id + " joined from " + player.Address + ":" + player.Port);
            OnPlayerJoin?.Invoke(player);
        }

        internal void RemovePlayer(ServerPlayer player)
        {
            if (!m_players.Remove(player))
                return;
            LeftPlayers.Add(player.Id);
            m_log("Player " + player.Id + " left");
            player.Leave();
            OnPlayerLeave?.Invoke(player);
            player.RemoveAllControllers();
            player.Scripts.DetachAll();
        }

        /// <summary>Advances time by one frame, then runs the scripts' updates, coroutines and physics.</summary>
        internal void Step(float delta)
        {
            Time.UnscaledDelta = delta;
            Time.RealDelta = delta;
            Time.Time += Time.Delta;
            Time.RealTime += delta;
            Time.Frame++;
            foreach (ksIServerPlayer player in m_players.ToArray())
                player.UpdateControllers(delta);
            IList<ksEvent<ksServerEvents.UpdateHandler>> events = OnUpdate.OrderedEvents?.Values ?? new ksEvent<ksServerEvents.UpdateHandler>[0];
            foreach (ksEvent<ksServerEvents.UpdateHandler> updates in new List<ksEvent<ksServerEvents.UpdateHandler>>(events))
            {
                foreach (ksServerEvents.UpdateHandler update in new List<ksServerEvents.UpdateHandler>(updates.Handlers))
                    update();
            }
            Coroutines.UpdateCoroutines(Time.Delta, delta);
            if (m_physics != null)
                m_physics.Step(m_entities, Time.Delta);
        }

        public void ShutDown()
        {
            if (IsShuttingDown)
                return;
            IsShuttingDown = true;
            OnShutDown?.Invoke();
            foreach (ksIServerPlayer player in m_players.ToArray())
                player.Disconnect();
        }

        public bool HasActivity(ksServerRoomScript.ActivityFlags flag) { return true; }
        public void CreateVirtualPlayer(params ksMultiType[] authArgs) { throw new NotSupportedException(); }
        public ksIPerformanceTimer UpdateTimer { get { throw new NotSupportedException(); } }
        public ksIPerformanceTimer CacheTimer { get { throw new NotSupportedException(); } }
        public ksIPerformanceTimer EncodeTimer { get { throw new NotSupportedException(); } }
        public ksIPerformanceTimer PhysicsTimer { get { throw new NotSupportedException(); } }
        public ksIPerformanceTimer ScriptsTimer { get { throw new NotSupportedException(); } }
        public ksIPerformanceTimer ControllersTimer { get { throw new NotSupportedException(); } }

        public event ksServerEvents.RoomShutDownEvent OnShutDown;
        public event ksServerEvents.PlayerJoinHandler OnPlayerJoin;
        public event ksServerEvents.PlayerLeaveHandler OnPlayerLeave;
        public event ksServerEvents.SpawnEntityHandler OnSpawnEntity;
        public event ksServerEvents.DestroyEntityHandler OnDestroyEntity;
    }
}
