/*
 * Part of the game-server stand-in (see Program.cs): a connected player and its link.
 */
using System;
using System.Collections.Generic;
using VALSANO.Reactor;
using VALSANO.Reactor.Server;

namespace ReactorServer
{
    public class ServerPlayer : ksIServerPlayer
    {
        private readonly ServerRoom m_room;
        internal readonly Link Link;
        /// <summary>Property ids set since the last frame was sent.</summary>
        internal readonly HashSet<uint> DirtyProperties = new HashSet<uint>();
        internal readonly ksInput Input = new ksInput();
        /// <summary>The inputs of the controllers that the client last reported, in its order.</summary>
        internal ksInputRegistrar Registrar = new ksInputRegistrar();
        /// <summary>Full input states received since the last frame, acknowledged in the next one.</summary>
        internal int InputAcks;
        internal readonly List<ksIServerEntity> Controlled = new List<ksIServerEntity>();

        public ServerPlayer(ServerRoom room, uint id, Link link)
        {
            m_room = room;
            Id = id;
            Link = link;
            Properties = new ksPropertyMap();
            Properties.OnSet = (propertyId, value) => DirtyProperties.Add(propertyId);
            Scripts = new ksScriptList<ksIServerPlayer, ksServerPlayerScript>(this);
        }

        public uint Id { get; }
        public string AuthenticatedId { get; internal set; }
        public string Address { get { return Link.Address; } }
        public string Port { get { return Link.Port; } }
        public bool Connected { get; internal set; } = true;
        public bool IsIdle { get { return false; } }
        public bool IsVisible { get; set; } = true;
        public double IdleTime { get { return 0; } }
        public ksPropertyMap Properties { get; }
        public ksIServerRoom Room { get { return m_room; } }
        public ksVirtualInput VirtualInput { get { throw new NotSupportedException(); } }
        public ksScriptList<ksIServerPlayer, ksServerPlayerScript> Scripts { get; }
        public ksConstList<ksIServerEntity> ControlledEntities { get { return new ksConstList<ksIServerEntity>(Controlled); } }
        public bool IsVirtual { get { return false; } }

        public void Disconnect() { Link.Close(); }
        public void UpdateControllers(float unscaledDeltaTime = -1.0f, ksInput input = null)
        {
            foreach (ksIServerEntity entity in Controlled.ToArray())
            {
                entity.PlayerController.Input = input ?? Input;
                entity.PlayerController.Update();
            }
        }

        public void RemoveAllControllers()
        {
            foreach (ksIServerEntity entity in Controlled.ToArray())
                entity.RemoveController();
        }

        public void DestroyControlledEntities()
        {
            foreach (ksIServerEntity entity in Controlled.ToArray())
                entity.Destroy();
        }
        public void AddToSyncGroup(uint syncGroup) { throw new NotSupportedException(); }
        public void RemoveFromSyncGroup(uint syncGroup) { throw new NotSupportedException(); }
        public uint[] GetSyncGroups() { throw new NotSupportedException(); }

        internal void Leave()
        {
            Connected = false;
            OnLeave?.Invoke();
        }

        public event ksServerEvents.LeaveHandler OnLeave;
    }
}
