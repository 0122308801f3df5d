/*
 * Part of the game-server stand-in (see Program.cs): the room's physics over the default scene
 * of the native physics stand-in. Queries and explosive forces are not part of it.
 */
using System;
using System.Collections.Generic;
using VALSANO.Reactor;
using VALSANO.Reactor.Server;
using VALSANO.Reactor.Server.PhysX;

namespace ReactorServer
{
    public class ServerPhysics : ksBaseServerPhysics
    {
        private readonly pxScene m_scene;

        public ServerPhysics(pxScene scene)
        {
            m_scene = scene;
            m_gravity = scene.Gravity;
        }

        protected override void SyncGravity() { m_scene.Gravity = m_gravity; }
        public override void SyncMassProperties() { ksBaseRigidBody.BuildAllMassProperties(); }

        /// <summary>Steps the scene: scripts' moves go to the actors, and dynamic actors' poses come back.</summary>
        internal void Step(IList<ksIServerEntity> entities, float delta)
        {
            foreach (ServerEntity entity in entities)
                entity.PushPose();
            ksBaseRigidBody.ApplyAllKinematicMotion();
            SyncMassProperties();
            m_scene.Simulate(delta);
            m_scene.FetchResults();
            foreach (ServerEntity entity in entities)
                entity.PullPose();
        }

        public override void ApplyExplosiveForce(ksVector3 origin, float radius, float force, ksMath.Interpolation falloff = ksMath.Interpolation.Constant,
            uint groupMask = uint.MaxValue, float upwardsModifier = 0.0f, ksForceMode mode = ksForceMode.Impulse, RigidBodyFilter filter = null)
        { throw new NotSupportedException(); }
        public override bool RaycastAny(ksRaycastParams args) { throw new NotSupportedException(); }
        public override bool RaycastNearest(ksRaycastParams args, out ksRaycastResult hit) { throw new NotSupportedException(); }
        public override ksQueryHitResults<ksRaycastResult> Raycast(ksRaycastParams args) { throw new NotSupportedException(); }
        public override bool SweepAny(ksSweepParams args) { throw new NotSupportedException(); }
        public override bool SweepNearest(ksSweepParams args, out ksSweepResult hit) { throw new NotSupportedException(); }
        public override ksQueryHitResults<ksSweepResult> Sweep(ksSweepParams arg) { throw new NotSupportedException(); }
        public override bool OverlapAny(ksOverlapParams args) { throw new NotSupportedException(); }
        public override List<ksOverlapResult> Overlap(ksOverlapParams args) { throw new NotSupportedException(); }
        public override bool ComputePenetration(ksICollider collider0, ksVector3 position0, ksQuaternion rotation0,
            ksICollider collider1, ksVector3 position1, ksQuaternion rotation1, out ksVector3 direction, out float distance)
        { throw new NotSupportedException(); }
        public override ksVector3 GetClosestPoint(ksVector3 point, ksICollider collider) { throw new NotSupportedException(); }
        public override ksVector3 GetClosestPoint(ksVector3 point, ksICollider collider, ksVector3 position, ksQuaternion rotation)
        { throw new NotSupportedException(); }
    }

    /// <summary>Part of the game-server stand-in: the room runs alone, outside any cluster.</summary>
    public class Cluster : ksICluster
    {
        public bool IsConnected { get { return false; } }
        public bool Exists { get { return false; } }
        public bool PersistentPropertiesEnabled { get { return false; } }
        public ksEventMap<ksClusterEvents.RPCHandler> OnRPC { get; } = new ksEventMap<ksClusterEvents.RPCHandler>();
        public ksAsyncResult<ksRoomInfo> StartRoom(string name, string sceneName, string roomType, ksJSON userData = null, IEnumerable<string> tags = null) { throw new NotSupportedException(); }
        public ksAsyncResult<ksRoomInfo> StartRoom(string name, string sceneName, string roomType, ksJSON userData = null, params string[] tags) { throw new NotSupportedException(); }
        public ksAsyncResult StopRoom(params uint[] roomIds) { throw new NotSupportedException(); }
        public ksAsyncResult<List<ksRoomInfo>> GetRoomInfo(IEnumerable<string> tags) { throw new NotSupportedException(); }
        public ksAsyncResult<List<ksRoomInfo>> GetRoomInfo(params string[] tags) { throw new NotSupportedException(); }
        public void CallRoomRPC(uint rpcId, params ksMultiType[] args) { throw new NotSupportedException(); }
        public void CallRoomRPC(IEnumerable<uint> roomIds, uint rpcId, params ksMultiType[] args) { throw new NotSupportedException(); }
        public void CallRoomRPC(string tag, uint rpcId, params ksMultiType[] args) { throw new NotSupportedException(); }
        public void CallRoomRPC(IEnumerable<string> tags, uint rpcId, params ksMultiType[] args) { throw new NotSupportedException(); }
        public ksAsyncResult<Dictionary<string, ksMultiType>> GetProperty(string key, ksClusterProperty.ReadCache caching = ksClusterProperty.ReadCache.CacheFirst) { throw new NotSupportedException(); }
        public ksAsyncResult<Dictionary<string, ksMultiType>> SetProperty(string key, ksMultiType value, ksClusterProperty.WriteCache caching = ksClusterProperty.WriteCache.Update) { throw new NotSupportedException(); }
        public ksAsyncResult<Dictionary<string, ksMultiType>> SetProperty(Dictionary<string, ksMultiType> properties, ksClusterProperty.WriteCache caching = ksClusterProperty.WriteCache.Update) { throw new NotSupportedException(); }
        public ksAsyncResult<Dictionary<string, ksMultiType>> DeleteProperty(string key, ksClusterProperty.DeleteCache caching = ksClusterProperty.DeleteCache.CacheRemoved) { throw new NotSupportedException(); }
    }
}
