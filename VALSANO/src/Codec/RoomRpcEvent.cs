/*
 * Event that runs room-level RPC RpcId with Arguments when dispatched.
 */
using VALSANO.Reactor;

namespace Codec
{
    class RoomRpcEvent : ServerEvent
    {
        public uint RpcId;
        public ksMultiType[] Arguments;

        public RoomRpcEvent()
        {
            Kind = ServerEventDispatcher.ServerEventKind.RoomRpc;
        }
    }
}
