/*
 * Event that runs one RPC, with the same Arguments, on every entity listed in EntityIds.
 */
using VALSANO.Reactor;

namespace Codec
{
    class MultiEntityRpcEvent : ServerEvent
    {
        public uint[] EntityIds;
        public uint RpcId;
        public ksMultiType[] Arguments;

        public MultiEntityRpcEvent()
        {
            Kind = ServerEventDispatcher.ServerEventKind.MultiEntityRpc;
        }
    }
}
