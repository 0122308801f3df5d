/*
 * Holds server events and, on DispatchPending, turns each into a call on the room chosen by its
 * Kind: room and entity RPCs, multi-entity RPCs fanned out per id, sync object destruction, and
 * player join or leave. Events run in the order they sit in the list, and the list is emptied
 * after each pass.
 */
using System.Collections.Generic;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;

namespace Codec
{
    class ServerEventDispatcher
    {
        /// <summary>
        /// Each event subclass sets its kind in its constructor. RemoveFromSyncGroup and Count have
        /// no case in DispatchPending, so an event carrying either only logs a warning.
        /// </summary>
        public enum ServerEventKind : uint
        {
            RoomRpc = 0,
            EntityRpc = 1,
            DestroySyncObject = 2,
            PlayerJoin = 3,
            PlayerLeave = 4,
            MultiEntityRpc = 5,
            RemoveFromSyncGroup = 6,
            Count = 7,
        }

        private ksBaseRoom m_room;
        private List<ServerEvent> m_events;

        public ServerEventDispatcher(ksBaseRoom r)
        {
            m_room = r;
            m_events = new List<ServerEvent>();
        }

        public void Enqueue(ServerEvent a)
        {
            m_events.Add(a);
        }

        /// <summary>
        /// The list lock is held for the whole pass, room calls included. Count is read once, so
        /// the loop covers entries present when it began, and Clear then empties the list.
        /// </summary>
        public void DispatchPending()
        {
            lock (m_events)
            {
                int count = m_events.Count;
                for (int i = 0; i < count; ++i)
                {
                    ServerEvent evt = m_events[i];
                    // Kind picks the cast, so it must match the event's class.
                    switch (evt.Kind)
                    {
                        case ServerEventKind.RoomRpc:
                            {
                                RoomRpcEvent rpcEvt = evt as RoomRpcEvent;
                                m_room.ExecuteRoomRPC(rpcEvt.RpcId, rpcEvt.Arguments);
                                break;
                            }
                        case ServerEventKind.EntityRpc:
                            {
                                EntityRpcEvent rpcEvt = evt as EntityRpcEvent;
                                m_room.ExecuteEntityRPC(rpcEvt.EntityId, rpcEvt.RpcId, rpcEvt.Arguments);
                                break;
                            }
                        case ServerEventKind.MultiEntityRpc:
                            {
                                MultiEntityRpcEvent rpcEvt = evt as MultiEntityRpcEvent;
                                // The same RpcId and argument array go to each id, in array order.
                                foreach (uint c in rpcEvt.EntityIds)
                                {
                                    m_room.ExecuteEntityRPC(c, rpcEvt.RpcId, rpcEvt.Arguments);
                                }
                                break;
                            }
                        case ServerEventKind.DestroySyncObject:
                            {
                                DestroySyncObjectEvent destroyEvt = evt as DestroySyncObjectEvent;
                                // Passes false here; SyncBatch's stale-member cleanup passes true.
                                m_room.DestroySyncObject(destroyEvt.SyncObject, false);
                                break;
                            }
                        case ServerEventKind.PlayerJoin:
                            {
                                PlayerJoinEvent joinEvt = evt as PlayerJoinEvent;
                                m_room.InvokePlayerJoin(joinEvt.PlayerId);
                                break;
                            }
                        case ServerEventKind.PlayerLeave:
                            {
                                PlayerLeaveEvent destroyEvt = evt as PlayerLeaveEvent;
                                m_room.DestroyPlayer(destroyEvt.PlayerId);
                                break;
                            }
                        default:
                            ksLog.Warning("Unknown server event type: " + evt.Kind);
                            break;
                    }
                }
                m_events.Clear();
            }
        }
    }
}
