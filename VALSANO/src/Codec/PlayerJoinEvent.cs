/*
 * Event dispatched as the room's InvokePlayerJoin for PlayerId.
 */
namespace Codec
{
    class PlayerJoinEvent : ServerEvent
    {
        public uint PlayerId;

        public PlayerJoinEvent()
        {
            Kind = ServerEventDispatcher.ServerEventKind.PlayerJoin;
        }
    }
}
