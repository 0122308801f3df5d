/*
 * Delegate signatures for server-side events: room update and destroy, entity spawn and destroy,
 * player join and leave, collisions and overlaps carrying ksContact or ksOverlap, sleep changes,
 * player RPCs and room shutdown.
 */
namespace VALSANO.Reactor.Server
{
  public class ksServerEvents
  {
    #region Class Types
    public delegate void UpdateHandler();
    public delegate void DestroyHandler();

    public delegate void SpawnEntityHandler(ksIServerEntity entity);
    public delegate void DestroyEntityHandler(ksIServerEntity entity);

    public delegate void PlayerJoinHandler(ksIServerPlayer player);
    public delegate void PlayerLeaveHandler(ksIServerPlayer player);

    public delegate void LeaveHandler();

    public delegate void CollisionHandler(ksContact contact);
    public delegate void OverlapHandler(ksOverlap overlap);

    public delegate void SleepStateChangeHandler();

    public delegate void RPCHandler(ksIServerPlayer player, params ksMultiType[] arguments);

    public delegate void RoomShutDownEvent();
    #endregion Class Types
  }
}
