/*
 * Server-side contract for an entity. It extends ksIEntity with the room it lives in, its
 * transforms, its player controller and owner, its sync group, PhysX actor and scripts, and its
 * collision and material settings. It also covers sending and receiving RPCs, destruction, and
 * events for destruction, sleep, collision and overlap.
 */
using System.Collections.Generic;

namespace VALSANO.Reactor.Server
{
    public interface ksIServerEntity : ksIEntity
    {
        ksIServerRoom Room { get; }
        
        ksTransform Transform { get; }
        ksTransform2D Transform2D { get; }
        ksPlayerController PlayerController { get; }
        
        ksIServerPlayer Owner { get; }

        uint SyncGroup { get; set; }

        PhysX.pxActor PhysXActor { get; set; }

        ksScriptList<ksIServerEntity, ksServerEntityScript> Scripts { get; }        
        
        ksCollisionFilter CollisionFilter { get; set; }
        
        ksPhysicsMaterial PhysicsMaterial { get; set; }        
        
        ksEventMap<ksServerEvents.RPCHandler> OnRPC { get; }

        /// <summary>
        /// The controller and its owning player are set together in one call; RemoveController
        /// takes no player.
        /// </summary>
        void SetController(ksPlayerController controller, ksIServerPlayer owner);
        void RemoveController();

        void RegisterRPC(uint rpcId, ksServerEvents.RPCHandler rpcHandler);
        void UnregisterRPC(uint rpcId, ksServerEvents.RPCHandler rpcHandler);
        /// <summary>
        /// RPCs can be sent without naming a player, to one player or to a list of players; OnRPC
        /// and RegisterRPC handle the receiving side.
        /// </summary>
        void CallRPC(uint rpcId, params ksMultiType[] arguments);
        void CallRPC(ksIServerPlayer player, uint rpcId, params ksMultiType[] arguments);
        void CallRPC(IList<ksIServerPlayer> players, uint rpcId, params ksMultiType[] arguments);
        
        void Destroy();
        
        void UpdateScale();
        
        event ksServerEvents.DestroyHandler OnDestroy;
        event ksServerEvents.SleepStateChangeHandler OnWake;
        event ksServerEvents.SleepStateChangeHandler OnSleep;
        event ksServerEvents.CollisionHandler OnCollision;
        event ksServerEvents.CollisionHandler OnContactUpdate;
        /// <summary>
        /// Contact loss uses the overlap handler type, not the collision handler used by
        /// OnCollision and OnContactUpdate.
        /// </summary>
        event ksServerEvents.OverlapHandler OnContactLost;
        event ksServerEvents.OverlapHandler OnOverlapStart;
        event ksServerEvents.OverlapHandler OnOverlapEnd;
    }
    
}
