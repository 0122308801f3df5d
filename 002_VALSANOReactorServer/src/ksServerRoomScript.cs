namespace VALSANO.Reactor.Server
{
  public class ksServerRoomScript : ksScript<ksIServerRoom, ksServerRoomScript>
  {
    #region Class Enums
    /// <summary>
    /// Bit flags for room activity checks. The ALL_ groups are combined masks: 3 covers bits 0 and
    /// 1, 28 covers bits 2 to 4, and 992 covers bits 5 to 9. The individual members are all 0 here,
    /// so testing one of them on its own matches nothing.
    /// </summary>
    public enum ActivityFlags : uint
    {
      ALL_CONNECT = 3, //00000003
      CONNECTION = 1, //00000001
      DISCONNECTION = 0, //00000000

      ALL_RPC = 28, //00011100
      ROOM_RPC = 0, //00000000
      ENTITY_RPC = 0, //00000000
      BATCH_RPC = 0, //00000000

      ALL_PHYSICS = 992,
      PHYSICS_OVERLAP_START = 0, //00000000000000000000000000000000
      PHYSICS_OVERLAP_END = 0, //00000000000000000000000000000000
      PHYSICS_COLLISION = 0, //00000000000000000000000000000000
      PHYSICS_CONTACT_LOST = 0, //00000000000000000000000000000000
      PHYSICS_CONTACT_UPDATE = 0, //00000000000000000000000000000000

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
