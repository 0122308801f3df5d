/*
 * Event that runs RPC RpcId with Arguments on the entity EntityId when dispatched.
 */
using VALSANO.Reactor;

namespace Codec
{
    class EntityRpcEvent : ServerEvent
    {
        public uint EntityId;
        public uint RpcId;
        public ksMultiType[] Arguments;

        public EntityRpcEvent()
        {
            Kind = ServerEventDispatcher.ServerEventKind.EntityRpc;
        }
    }
}
