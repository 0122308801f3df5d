/*
 * Event naming a sync object to destroy; SyncBatch.Flush marks it DESTROYED when queuing it.
 */
using VALSANO.Reactor;
using VALSANO.Reactor.Client;

namespace Codec
{
    class DestroySyncObjectEvent : ServerEvent
    {
        public SyncObject SyncObject;

        public DestroySyncObjectEvent()
        {
            Kind = ServerEventDispatcher.ServerEventKind.DestroySyncObject;
        }
    }
}
