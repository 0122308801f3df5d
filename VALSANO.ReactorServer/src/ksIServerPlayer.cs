/*
 * Server-side view of a player, real or virtual: identity and connection details, idle and
 * visibility state, properties, room, scripts, the entities it controls and the sync groups it
 * belongs to.
 */
namespace VALSANO.Reactor.Server
{
    public interface ksIServerPlayer
    {
        uint Id { get; }
        string AuthenticatedId { get; }
        string Address { get; }
        string Port { get; }
        bool Connected { get; }

        bool IsIdle { get; }
        bool IsVisible { get; set; }

        double IdleTime { get; }

        ksPropertyMap Properties { get; }
        
        ksIServerRoom Room { get; }
        
        ksVirtualInput VirtualInput { get; }

        ksScriptList<ksIServerPlayer, ksServerPlayerScript> Scripts { get; }
        ksConstList<ksIServerEntity> ControlledEntities { get; }

        bool IsVirtual { get; }

        void Disconnect();

        /// <summary>
        /// Both parameters are optional and fall back to -1.0f and null when a caller omits them.
        /// </summary>
        void UpdateControllers(float unscaledDeltaTime = -1.0f, ksInput input = null);
        void RemoveAllControllers();
        void DestroyControlledEntities();
        
        event ksServerEvents.LeaveHandler OnLeave;

        void AddToSyncGroup(uint syncGroup);
        void RemoveFromSyncGroup(uint syncGroup);
        uint[] GetSyncGroups();
    }
    
}
