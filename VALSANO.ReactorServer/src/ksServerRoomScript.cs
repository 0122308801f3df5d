namespace VALSANO.Reactor.Server
{
  public class ksServerRoomScript : ksScript<ksIServerRoom, ksServerRoomScript>
  {
    #region Class Enums
    /// <summary>
    /// Bit flags for room activity checks. The ALL_ groups are combined masks: 3 covers bits 0 and
    /// 1, 28 covers bits 2 to 4, and 992 covers bits 5 to 9. Each individual member is a single bit
    /// within its group, so one activity can be tested on its own.
    /// </summary>
    public enum ActivityFlags : uint
    {
      ALL_CONNECT = 3, //00000003
      CONNECTION = 1, //00000001
      DISCONNECTION = 2, //00000002

      ALL_RPC = 28, //00011100
      ROOM_RPC = 4, //00000100
      ENTITY_RPC = 8, //00001000
      BATCH_RPC = 16, //00010000

      ALL_PHYSICS = 992,
      PHYSICS_OVERLAP_START = 32, //00000000000000000000000000100000
      PHYSICS_OVERLAP_END = 64, //00000000000000000000000001000000
      PHYSICS_COLLISION = 128, //00000000000000000000000010000000
      PHYSICS_CONTACT_LOST = 256, //00000000000000000000000100000000
      PHYSICS_CONTACT_UPDATE = 512, //00000000000000000000001000000000

      ALL = 0xFFFFFFFF, //11111111111111111111111111111111
    }
    #endregion Class Enums

    #region Class Properties
    public ksIServerRoom Room
    {
      get
      {
        return ((ksScript<ksIServerRoom, ksServerRoomScript>.IInternals)this).Parent;
      }
    }

    public ksServerTime Time
    {
      get
      {
        return Room == null ? ksServerTime.Zero : Room.Time;
      }
    }

    public ksBaseServerPhysics Physics
    {
      get
      {
        return Room == null ? null : Room.Physics;
      }
    }

    public ksICluster Cluster
    {
      get
      {
        return Room == null ? null : Room.Cluster;
      }
    }

    public ksPropertyMap Properties
    {
      get
      {
        return Room == null ? null : Room.Properties;
      }
    }
    #endregion Class Properties

    #region Class Methods
    /// <summary>
    /// Default authentication returns 0 for every player; subclasses override it to decide on
    /// joins.
    /// </summary>
    public virtual uint Authenticate(ksIServerPlayer player, ksMultiType[] args)
    {
      return 0;
    }

    /// <summary>
    /// Room must be set; unlike the properties above, this does not check for null.
    /// </summary>
    public bool HasActivity(ActivityFlags flag)
    {
      return Room.HasActivity(flag);
    }

    /// <summary>
    /// The arguments are passed on as the virtual player's authentication arguments.
    /// </summary>
    public void CreateVirtualPlayer(params ksMultiType[] authArgs)
    {
      Room.CreateVirtualPlayer(authArgs);
    }
    #endregion Class Methods
  }
}
