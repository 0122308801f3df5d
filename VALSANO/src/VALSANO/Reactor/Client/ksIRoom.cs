namespace VALSANO.Reactor.Client
{
	public interface ksIRoom<Player, Entity>
		where Player : ksBasePlayer
		where Entity : ksBaseEntity
	{
		// Room Information
		bool IsConnected { get; }

		// Player Information
		uint LocalPlayerId { get; }
		Player LocalPlayer { get; }
		ksConstList<Player> Players { get; }

		// Time
		ksClientTime Time { get; }

		// RPC
		void CallRPC(uint rpcId, params ksMultiType[] args);
		ksEventMap<ksBaseRoom.RPCHandler> OnRPC { get; }

		// Room Events
		event ksBaseRoom<Player, Entity>.PlayerJoinHandler OnPlayerJoin;
		event ksBaseRoom<Player, Entity>.PlayerLeaveHandler OnPlayerLeave;
	}
}
