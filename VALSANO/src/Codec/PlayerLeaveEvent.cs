/*
 * Event dispatched as the room's DestroyPlayer call for PlayerId.
 */
namespace Codec
{
    class PlayerLeaveEvent : ServerEvent
    {
        public uint PlayerId;

        public PlayerLeaveEvent()
        {
            Kind = ServerEventDispatcher.ServerEventKind.PlayerLeave;
        }
    }
}
