/*
 * Part of the game-server stand-in (see Program.cs): an entity of the room. Its physics actor's
 * pose is kept in native memory that the physics stand-in writes after each step.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using VALSANO.Reactor;
using VALSANO.Reactor.Server;
using VALSANO.Reactor.Server.PhysX;

namespace ReactorServer
{
    public class ServerEntity : ksIServerEntity
    {
        private readonly ServerRoom m_room;
        private readonly ksTransform m_transform = new ksTransform();
        private readonly ksTransform2D m_transform2D;
        private pxActor m_actor;
        private IntPtr m_pose;
        /// <summary>Property ids set since the last frame was sent.</summary>
        internal readonly HashSet<uint> DirtyProperties = new HashSet<uint>();
        /// <summary>The pose last handed to or read from the physics actor.</summary>
        internal ksVector3 PhysicsPosition;
        internal ksQuaternion PhysicsRotation;

        public ServerEntity(ServerRoom room, uint id, string type)
        {
            m_room = room;
            Id = id;
            Type = type;
            m_transform2D = new ksTransform2D(m_transform);
            Properties = new ksPropertyMap();
            Properties.OnSet = (propertyId, value) => DirtyProperties.Add(propertyId);
            Scripts = new ksScriptList<ksIServerEntity, ksServerEntityScript>(this);
        }

        public uint Id { get; }
        public string Type { get; }
        public bool IsDestroyed { get; private set; }
        public ksIServerRoom Room { get { return m_room; } }
        public ksTransform Transform { get { return m_transform; } }
        public ksTransform2D Transform2D { get { return m_transform2D; } }
        ksIReadOnlyTransform ksIEntity.Transform { get { return m_transform; } }
        ksIReadOnlyTransform2D ksIEntity.Transform2D { get { return m_transform2D; } }
        ksVector3 ksIEntity.Position { get { return m_transform.Position; } }
        ksQuaternion ksIEntity.Rotation { get { return m_transform.Rotation; } }
        ksVector3 ksIEntity.Scale { get { return m_transform.Scale; } }
        ksVector2 ksIEntity.Position2D { get { return m_transform2D.Position; } }
        float ksIEntity.Rotation2D { get { return m_transform2D.Rotation; } }
        float ksIEntity.RotationRadians2D { get { return m_transform2D.RotationRadians; } }
        ksVector2 ksIEntity.Scale2D { get { return m_transform2D.Scale; } }
        public ksPropertyMap Properties { get; }
        public ksCollisionFilter CollisionFilter { get; set; } = ksCollisionFilter.Default;
        public ksPhysicsMaterial PhysicsMaterial { get; set; }
        public ksPlayerController PlayerController { get; private set; }
        public ksIServerPlayer Owner { get; private set; }
        public uint SyncGroup { get; set; }
        public ksScriptList<ksIServerEntity, ksServerEntityScript> Scripts { get; }
        public ksEventMap<ksServerEvents.RPCHandler> OnRPC { get; } = new ksEventMap<ksServerEvents.RPCHandler>();

        /// <summary>
        /// Moves the shape colliders from the old actor to the new one, swaps the actor in the
        /// room's scene and gives the new actor the entity's pose.
        /// </summary>
        public pxActor PhysXActor
        {
            get { return m_actor; }
            set
            {
                if (m_actor == value)
                    return;
                if (m_actor != null)
                {
                    foreach (ksServerEntityScript script in Scripts)
                        (script as ksShapeCollider)?.DetachShape();
                    m_room.DefaultPhysXScene?.RemoveActor(m_actor);
                }
                m_actor = value;
                if (m_actor == null)
                    return;
                if (m_pose == IntPtr.Zero)
                    m_pose = Marshal.AllocHGlobal(28);
                m_actor.EntityTransform = m_pose;
                PhysicsPosition = m_transform.Position;
                PhysicsRotation = m_transform.Rotation;
                m_actor.SetGlobalPose(PhysicsPosition, PhysicsRotation);
                foreach (ksServerEntityScript script in Scripts)
                    (script as ksShapeCollider)?.AttachShape(m_actor as pxRigidActor);
                m_room.DefaultPhysXScene?.AddActor(m_actor);
            }
        }

        /// <summary>Gives the actor the transform when scripts moved it since the last step.</summary>
        internal void PushPose()
        {
            if (m_actor == null || (m_transform.Position == PhysicsPosition && m_transform.Rotation == PhysicsRotation))
                return;
            PhysicsPosition = m_transform.Position;
            PhysicsRotation = m_transform.Rotation;
            m_actor.SetGlobalPose(PhysicsPosition, PhysicsRotation);
        }

        /// <summary>Takes a dynamic actor's pose from the native memory after a step.</summary>
        internal void PullPose()
        {
            if (!(m_actor is pxRigidDynamic))
                return;
            float[] pose = new float[7];
            Marshal.Copy(m_pose, pose, 0, 7);
            PhysicsPosition = new ksVector3(pose[0], pose[1], pose[2]);
            PhysicsRotation = new ksQuaternion(pose[3], pose[4], pose[5], pose[6]);
            m_transform.Position = PhysicsPosition;
            m_transform.Rotation = PhysicsRotation;
        }

        /// <summary>The controller moves this entity's own transform with its owner's input.</summary>
        public void SetController(ksPlayerController controller, ksIServerPlayer owner)
        {
            RemoveController();
            ServerPlayer player = (ServerPlayer)owner;
            controller.Entity = this;
            controller.Transform = m_transform;
            controller.Transform2D = m_transform2D;
            controller.RigidBody = Scripts.Get<ksRigidBody>();
            controller.Time = m_room.Time;
            controller.Physics = m_room.Physics;
            controller.Input = player.Input;
            PlayerController = controller;
            Owner = owner;
            player.Controlled.Add(this);
            controller.Initialize();
        }

        public void RemoveController()
        {
            if (PlayerController == null)
                return;
            ((ServerPlayer)Owner).Controlled.Remove(this);
            PlayerController = null;
            Owner = null;
        }

        public void RegisterRPC(uint rpcId, ksServerEvents.RPCHandler rpcHandler) { OnRPC[rpcId] += rpcHandler; }
        public void UnregisterRPC(uint rpcId, ksServerEvents.RPCHandler rpcHandler) { OnRPC[rpcId] -= rpcHandler; }
        public void CallRPC(uint rpcId, params ksMultiType[] arguments) { CallRPC((IList<ksIServerPlayer>)null, rpcId, arguments); }
        public void CallRPC(ksIServerPlayer player, uint rpcId, params ksMultiType[] arguments) { CallRPC(new[] { player }, rpcId, arguments); }
        public void CallRPC(IList<ksIServerPlayer> players, uint rpcId, params ksMultiType[] arguments)
        {
            m_room.QueueRPC(players, new[] { Id }, false, rpcId, arguments);
        }

        public void Destroy()
        {
            if (IsDestroyed)
                return;
            OnDestroy?.Invoke();
            RemoveController();
            m_room.RemoveEntity(this);
            Scripts.DetachAll();
            PhysXActor = null;
            IsDestroyed = true;
            if (m_pose != IntPtr.Zero)
                Marshal.FreeHGlobal(m_pose);
            m_pose = IntPtr.Zero;
        }

        public void UpdateScale()
        {
            foreach (ksServerEntityScript script in Scripts)
            {
                (script as ksCollider)?.UpdateScale();
                (script as ksBaseRigidBody)?.UpdateScale();
            }
        }

        public event ksServerEvents.DestroyHandler OnDestroy;
        public event ksServerEvents.SleepStateChangeHandler OnWake;
        public event ksServerEvents.SleepStateChangeHandler OnSleep;
        public event ksServerEvents.CollisionHandler OnCollision;
        public event ksServerEvents.CollisionHandler OnContactUpdate;
        public event ksServerEvents.OverlapHandler OnContactLost;
        public event ksServerEvents.OverlapHandler OnOverlapStart;
        public event ksServerEvents.OverlapHandler OnOverlapEnd;
    }
}
