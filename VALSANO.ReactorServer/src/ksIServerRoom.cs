using System.Collections.Generic;
using UnityEngine;

namespace VALSANO.Reactor.Server {
    /// <summary>
    /// Server-side contract for one game room. Only IsPublic, PublicData, DefaultPhysXSceneIndex,
    /// SkipFrameUpdates and ParallelControllerUpdates can be set; every other change goes through
    /// the methods and events below.
    /// </summary>
    public interface ksIServerRoom {
        uint Id {
            get;
        }

        ksServerTime Time {
            get;
        }

        string Type {
            get;
        }

        string Scene {
            get;
        }

        /// <summary>
        /// Read-only here; ShutDown() is the only shutdown entry this contract offers.
        /// </summary>
        bool IsShuttingDown {
            get;
        }

        /// <summary>
        /// IsPublic, PublicData and PublicTags together make up the room's public listing.
        /// </summary>
        bool IsPublic {
            get;
            set;
        }

        /// <summary>
        /// The setter replaces the whole object rather than merging into the old one.
        /// </summary>
        ksJSON PublicData {
            get;
            set;
        }

        /// <summary>
        /// There is no setter, so the set cannot be replaced; tags are added and removed on the
        /// returned set itself.
        /// </summary>
        ksHashSet<string> PublicTags {
            get;
        }

        /// <summary>
        /// This sits beside the PhysX scene members below, so a room can expose both.
        /// </summary>
        ksBaseServerPhysics Physics {
            get;
        }

        /// <summary>
        /// This is a const list, so scenes join and leave only through AddPhysXScene and
        /// RemovePhysXScene.
        /// </summary>
        ksConstList<VALSANO.Reactor.Server.PhysX.pxScene> PhysXScenes {
            get;
        }

        /// <summary>
        /// With setAsDefault, the scene becomes the default as it is added, with no separate write
        /// to DefaultPhysXSceneIndex.
        /// </summary>
        void AddPhysXScene(VALSANO.Reactor.Server.PhysX.pxScene scene, bool setAsDefault);

        void RemovePhysXScene(VALSANO.Reactor.Server.PhysX.pxScene scene);

        /// <summary>
        /// There is no setter; the default is chosen through DefaultPhysXSceneIndex or through
        /// setAsDefault on AddPhysXScene.
        /// </summary>
        VALSANO.Reactor.Server.PhysX.pxScene DefaultPhysXScene {
            get;
        }

        /// <summary>
        /// This is settable, unlike DefaultPhysXScene, so it is the way to switch the default after
        /// scenes are added.
        /// </summary>
        int DefaultPhysXSceneIndex {
            get;
            set;
        }

        ksICluster Cluster {
            get;
        }

        ksPropertyMap Properties {
            get;
        }

        ksScriptList<ksIServerRoom, ksServerRoomScript> Scripts {
            get;
        }

        /// <summary>
        /// This is a const list, like PermanentEntities, so entities are added through SpawnEntity
        /// and SpawnCollection, not through these lists.
        /// </summary>
        ksConstList<ksIServerEntity> DynamicEntities {
            get;
        }

        ksConstList<ksIServerEntity> PermanentEntities {
            get;
        }

        ksMultiList<ksIServerEntity> Entities {
            get;
        }

        /// <summary>
        /// This is read-only; the only way this contract adds a player is CreateVirtualPlayer.
        /// </summary>
        ksConstList<ksIServerPlayer> Players {
            get;
        }

        /// <summary>
        /// Connected and virtual players are counted apart, so neither count alone is the size of
        /// Players.
        /// </summary>
        int ConnectedPlayerCount {
            get;
        }

        int VirtualPlayerCount {
            get;
        }

        /// <summary>
        /// This is an ordered handler collection rather than a C# event, unlike OnShutDown and the
        /// events further down.
        /// </summary>
        ksOrderedEvents<ksServerEvents.UpdateHandler> OnUpdate {
            get;
        }

        ksCoroutineManager Coroutines {
            get;
        }

        /// <summary>
        /// Handlers are kept per RPC id. RegisterRPC and UnregisterRPC both take the id and the
        /// handler, so keep the handler delegate to unregister it later. Every CallRPC and
        /// CallBatchRPC overload takes its arguments as params, so a call with none passes an empty
        /// array. The overloads differ only in the target: the room, one player or a list of
        /// players.
        /// </summary>
        ksEventMap<ksServerEvents.RPCHandler> OnRPC {
            get;
        }

        ////////////////////////////////////////////
        /// This is the function for registering
        /// an RPC to the room.
        /// rpcId:
        ///   An identifier number for the rpc.
        /// rpcHandler:
        ///   The function for handling the rpc
        void RegisterRPC(uint rpcId, ksServerEvents.RPCHandler rpcHandler);
        ////////////////////////////////////////////
        /// This is the function for unregistering
        /// an RPC from the room.
        /// rpcId:
        ///   An identifier number for the rpc.
        /// rpcHandler:
        ///   The function for handling the rpc
        void UnregisterRPC(uint rpcId, ksServerEvents.RPCHandler rpcHandler);
        ////////////////////////////////////////////
        /// This is the function for calling an RPC
        /// to the room.
        /// rpcId:
        ///   An identifier number for the rpc.
        /// arguments:
        ///   A list of serializeable types for the rpc to send.
        void CallRPC(uint rpcId, params ksMultiType[] arguments);
        ////////////////////////////////////////////
        /// This is the function for calling an RPC
        /// to the room for a specific player.
        /// player:
        ///   A player instance to send the rpc to.
        /// rpcId:
        ///   An identifier number for the rpc.
        /// arguments:
        ///   A list of serializeable types for the rpc to send.
        void CallRPC(ksIServerPlayer player, uint rpcId, params ksMultiType[] arguments);
        ////////////////////////////////////////////
        /// This is the function for calling an RPC
        /// to the room for a specific player.
        /// players:
        ///   A set of players to send the rpc to.
        /// rpcId:
        ///   An identifier number for the rpc.
        /// arguments:
        ///   A list of serializeable types for the rpc to send.
        void CallRPC(IList<ksIServerPlayer> players, uint rpcId, params ksMultiType[] arguments);
        ////////////////////////////////////////////
        /// This is the function for calling a batch
        /// RPC on all of the entities in the list.
        /// rpcId:
        ///   An identifier number for the rpc.
        /// entities:
        ///   A list of entities to send the batched rpc to.
        /// arguments:
        ///   A list of serializeable types for the rpc to send.
        void CallBatchRPC(uint rpcId, IList<ksIServerEntity> entities, params ksMultiType[] arguments);
        ////////////////////////////////////////////
        /// This is the function for calling a batch
        /// RPC on all of the entities in the list.
        /// player:
        ///   A player instance to send the rpc to.
        /// rpcId:
        ///   An identifier number for the rpc.
        /// entities:
        ///   A list of entities to send the batched rpc to.
        /// arguments:
        ///   A list of serializeable types for the rpc to send.
        void CallBatchRPC(ksIServerPlayer player, uint rpcId, IList<ksIServerEntity> entities, params ksMultiType[] arguments);
        ////////////////////////////////////////////
        /// This is the function for calling a batch
        /// RPC on all of the entities in the list.
        /// players:
        ///   A set of players to send the rpc to.
        /// rpcId:
        ///   An identifier number for the rpc.
        /// entities:
        ///   A list of entities to send the batched rpc to.
        /// arguments:
        ///   A list of serializeable types for the rpc to send.
        void CallBatchRPC(IList<ksIServerPlayer> players, uint rpcId, IList<ksIServerEntity> entities, params ksMultiType[] arguments);
        ////////////////////////////////////////////
        /// This is the function for spawning and
        /// registering a new entity for the room
        /// simulation.
        /// Returns:
        ///   A copy of the spawned entity instance.
        ksIServerEntity SpawnEntity();
        ////////////////////////////////////////////
        /// This is the function for spawning and
        /// registering a new entity for the room
        /// simulation.
        /// type:
        ///   The type of entity to spawn.
        /// Returns:
        ///   A copy of the spawned entity instance.
        ksIServerEntity SpawnEntity(string type);
        ////////////////////////////////////////////
        /// This is the function for spawning and
        /// registering a new entity for the room
        /// simulation.
        /// type:
        ///   The type of entity to spawn.
        /// position:
        ///   The position given for the new
        ///   new entity instance.
        /// Returns:
        ///   A copy of the spawned entity instance.
        ksIServerEntity SpawnEntity(string type, ksVector3 position);
        ////////////////////////////////////////////
        /// This is the function for spawning and
        /// registering a new entity for the room
        /// simulation.
        /// type:
        ///   The type of entity to spawn.
        /// position:
        ///   The position given for the new
        ///   new entity instance.
        /// rotation:
        ///   The rotation of the new entity.
        /// Returns:
        ///   A copy of the spawned entity instance.
        ksIServerEntity SpawnEntity(string type, ksVector3 position, ksQuaternion rotation);
        ////////////////////////////////////////////
        /// This is the function for spawning and
        /// registering a new entity for the room
        /// simulation.
        /// type:
        ///   The type of entity to spawn.
        /// position:
        ///   The position given for the new
        ///   new entity instance.
        /// rotation:
        ///   The rotation of the new entity.
        /// scale:
        ///   The scale of the new entity.
        /// Returns:
        ///   A copy of the spawned entity instance.
        ksIServerEntity SpawnEntity(string type, ksVector3 position, ksQuaternion rotation, ksVector3 scale);
        ////////////////////////////////////////////
        /// This is the function for spawning and
        /// registering a new entity for the room
        /// simulation.
        /// type:
        ///   The type of entity to spawn.
        /// position:
        ///   This is the 2d variant of the position
        ///   vector. The third axis is going to be
        ///   set depending on the value of the
        ///   ksSettings.ENABLE_2D_AXIS_CONFIG flag
        ///   for the server.
        /// Returns:
        ///   A copy of the spawned entity instance.
        ksIServerEntity SpawnEntity(string type, ksVector2 position);
        ////////////////////////////////////////////
        /// This is the function for spawning and
        /// registering a new entity for the room
        /// simulation.
        /// type:
        ///   The type of entity to spawn.
        /// position:
        ///   This is the 2d variant of the position
        ///   vector. The third axis is going to be
        ///   set depending on the value of the
        ///   ksSettings.ENABLE_2D_AXIS_CONFIG flag
        ///   for the server.
        /// rotation:
        ///   The rotation of the new entity.
        /// Returns:
        ///   A copy of the spawned entity instance.
        ksIServerEntity SpawnEntity(string type, ksVector2 position, float rotation);
        ////////////////////////////////////////////
        /// This is the function for spawning and
        /// registering a new entity for the room
        /// simulation.
        /// type:
        ///   The type of entity to spawn.
        /// position:
        ///   This is the 2d variant of the position
        ///   vector. The third axis is going to be
        ///   set depending on the value of the
        ///   ksSettings.ENABLE_2D_AXIS_CONFIG flag
        ///   for the server.
        /// rotation:
        ///   The rotation of the new entity.
        /// scale:
        ///   The scale of the new entity.
        /// Returns:
        ///   A copy of the spawned entity instance.
        ksIServerEntity SpawnEntity(string type, ksVector2 position, float rotation, ksVector2 scale);
        ////////////////////////////////////////////
        /// This is the function for spawning and
        /// registering a collection of entities for
        /// the room.
        /// type:
        ///   The type of entities to spawn.
        /// Returns:
        ///   A list of the spawned entity instances.
        List<ksIServerEntity> SpawnCollection(string type);
        ////////////////////////////////////////////
        /// This is the function for spawning and
        /// registering a collection of entities for
        /// the room.
        /// type:
        ///   The type of entities to spawn.
        /// position:
        ///   The position given for the new
        ///   new entity instances.
        /// Returns:
        ///   A list of the spawned entity instances.
        List<ksIServerEntity> SpawnCollection(string type, ksVector3 position);
        ////////////////////////////////////////////
        /// This is the function for spawning and
        /// registering a collection of entities for
        /// the room.
        /// type:
        ///   The type of entities to spawn.
        /// position:
        ///   The position given for the new
        ///   new entity instances.
        /// rotation:
        ///   The rotation given for the new
        ///   new entity instances.
        /// Returns:
        ///   A list of the spawned entity instances.
        List<ksIServerEntity> SpawnCollection(string type, ksVector3 position, ksQuaternion rotation);
        ////////////////////////////////////////////
        /// This is the function for spawning and
        /// registering a collection of entities for
        /// the room.
        /// type:
        ///   The type of entities to spawn.
        /// position:
        ///   The position given for the new
        ///   new entity instances.
        /// rotation:
        ///   The rotation given for the new
        ///   new entity instances.
        /// scale:
        ///   The scale of the new entity instances.
        /// Returns:
        ///   A list of the spawned entity instances.
        List<ksIServerEntity> SpawnCollection(string type, ksVector3 position, ksQuaternion rotation, ksVector3 scale);
        ////////////////////////////////////////////
        /// This is the function for spawning and
        /// registering a collection of entities for
        /// the room.
        /// type:
        ///   The type of entities to spawn.
        /// position:
        ///   This is the 2d variant of the position
        ///   vector. The third axis is going to be
        ///   set depending on the value of the
        ///   ksSettings.ENABLE_2D_AXIS_CONFIG flag
        ///   for the server.
        /// Returns:
        ///   A list of the spawned entity instances.
        List<ksIServerEntity> SpawnCollection(string type, ksVector2 position);
        ////////////////////////////////////////////
        /// This is the function for spawning and
        /// registering a collection of entities for
        /// the room.
        /// type:
        ///   The type of entities to spawn.
        /// position:
        ///   This is the 2d variant of the position
        ///   vector. The third axis is going to be
        ///   set depending on the value of the
        ///   ksSettings.ENABLE_2D_AXIS_CONFIG flag
        ///   for the server.
        /// rotation:
        ///   The rotation given for the new
        ///   new entity instances.
        /// Returns:
        ///   A list of the spawned entity instances.
        List<ksIServerEntity> SpawnCollection(string type, ksVector2 position, float rotation);
        ////////////////////////////////////////////
        /// This is the function for spawning and
        /// registering a collection of entities for
        /// the room.
        /// type:
        ///   The type of entities to spawn.
        /// position:
        ///   This is the 2d variant of the position
        ///   vector. The third axis is going to be
        ///   set depending on the value of the
        ///   ksSettings.ENABLE_2D_AXIS_CONFIG flag
        ///   for the server.
        /// rotation:
        ///   The rotation given for the new
        ///   new entity instances.
        /// scale:
        ///   The scale of the new entity instances.
        /// Returns:
        ///   A list of the spawned entity instances.
        List<ksIServerEntity> SpawnCollection(string type, ksVector2 position, float rotation, ksVector2 scale);
        ////////////////////////////////////////////
        /// This is the function for getting an entity
        /// instance from the room by its id.
        /// entityId:
        ///   The entity id.
        /// Returns:
        ///   The entity instance if it is found.
        ksIServerEntity GetEntity(uint entityId);
        ////////////////////////////////////////////
        /// This is the function for getting a player
        /// instance from the room by its id.
        /// playerId:
        ///   The player id.
        /// Returns:
        ///   The player instance if it is found.
        ksIServerPlayer GetPlayer(uint playerId);

        /// <summary>
        /// OnShutDown and the join, leave, spawn and destroy events below are plain C# events,
        /// added with += and removed with -=.
        /// </summary>
        event ksServerEvents.RoomShutDownEvent OnShutDown;

        event ksServerEvents.PlayerJoinHandler OnPlayerJoin;

        event ksServerEvents.PlayerLeaveHandler OnPlayerLeave;
        
        event ksServerEvents.SpawnEntityHandler OnSpawnEntity;

        event ksServerEvents.DestroyEntityHandler OnDestroyEntity;

        ////////////////////////////////////////////
        /// This is the function used for shutting
        /// down the room.
        void ShutDown();
        ////////////////////////////////////////////
        /// This function checks if the flag is present
        /// in the server room script's current flags.
        /// flag:
        ///   The flag to check for.
        /// Returns:
        ///   True if the flag is present or False
        ///   if otherwise. 
        bool HasActivity(ksServerRoomScript.ActivityFlags flag);

        /// <summary>
        /// Both flags are settable while the room runs; this contract declares no other effect of
        /// setting them.
        /// </summary>
        bool SkipFrameUpdates { get; set; }

        bool ParallelControllerUpdates { get; set; }

        /// <summary>
        /// Because authArgs is params, a virtual player can be created with no arguments; nothing
        /// is returned from this call.
        /// </summary>
        void CreateVirtualPlayer(params ksMultiType[] authArgs);

        /// <summary>
        /// There is one get-only timer for each area: update, cache, encode, physics, scripts and
        /// controllers.
        /// </summary>
        ksIPerformanceTimer UpdateTimer { get; }

        ksIPerformanceTimer CacheTimer { get; }

        ksIPerformanceTimer EncodeTimer { get; }

        ksIPerformanceTimer PhysicsTimer { get; }

        ksIPerformanceTimer ScriptsTimer { get; }

        ksIPerformanceTimer ControllersTimer { get; }
    }
}
