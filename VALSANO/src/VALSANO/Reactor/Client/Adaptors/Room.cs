using System.Linq;

namespace VALSANO.Reactor.Client.Adaptors
{
	public class ksRoom : ksBaseRoom<ksPlayer, ksEntity>
	{
		private ksScriptList<ksRoom, ksRoomScript> m_scripts;
		public ksScriptList<ksRoom, ksRoomScript> Scripts { get { return m_scripts; } }
		public override ksBasePhysics Physics { get { return null; } }
		private ksVector3 m_gravity = ksVector3.Zero;
		protected internal sealed override ksVector3 Gravity { get { return m_gravity; } set { m_gravity = value; } }

		#region ksRoom Events
		public delegate void UpdateHandler();
		private ksOrderedEvents<UpdateHandler> m_updateEvents = new ksOrderedEvents<UpdateHandler>();
		public ksOrderedEvents<UpdateHandler> OnUpdate { get { return m_updateEvents; } }
		#endregion

		public ksRoom(ksRoomInfo roomInfo) : base(roomInfo)
		{
			m_scripts = new ksScriptList<ksRoom, ksRoomScript>(this);
		}
		public ksRoom() : this(new ksRoomInfo()) { }

		protected internal override ksPlayer CreatePlayer(uint id) { return new ksPlayer(id); }
		protected internal override ksEntity CreateEntity() { return ksObjectPool<ksEntity>.Instance.Fetch(); }

		protected internal override void LoadPlayerScripts(ksPlayer player)
		{
		}

		protected internal override void InitializeScripts()
		{
			m_scripts.InitializeAll();
		}

		protected internal override void UpdateScripts()
		{
			// Run all update events in the right order if they exist
			if (m_updateEvents.OrderedEvents == null) { return; }
			foreach (var key in m_updateEvents.OrderedEvents.Keys.ToArray()) {
				foreach (var @event in m_updateEvents.OrderedEvents[key].Handlers.ToArray()) {
					@event.Invoke();
				}
			}
		}
		protected internal override bool InvokeRPC(uint rpcId, ksMultiType[] rpcArgs)
		{
			bool invokedAny = false;
			if (ksRPCManager<ksRPCAttribute>.Instance.HasRegisteredRPC(rpcId)) {
				foreach (ksRoomScript script in m_scripts) {
					invokedAny |= ksRPCManager<ksRPCAttribute>.Instance.InvokeRPC(rpcId, script, script.InstanceType, this, rpcArgs, true);
				}
			}
			return invokedAny;
		}
	}
	public abstract class ksRoomScript : ksScript<ksRoom, ksRoomScript>
	{
		#region Script Callable Properties
		public ksRoom Room { get { return ((ksScript<ksRoom, ksRoomScript>.IInternals)this).Parent; } }
		public ksClientTime Time { get { return Room != null ? Room.Time : ksClientTime.Zero; } }
		public ksPropertyMap Properties { get { return Room != null ? Room.Properties : null; } }
		#endregion

		protected ksRoomScript() : base() { }
	}
}
