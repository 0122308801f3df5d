namespace VALSANO.Reactor.Client.Adaptors
{
  // ============================================================================
  // ksPlayerScript: Each ksPlayer in a room owns a list of ksPlayerScript objects.
  // The list is populated by filling ksPlayer::Scripts with objects in the
  // ksPlayer::AttachScripts() overload. You must create new ksPlayerScript objects
  // in the AttachScripts function exclusively using ksPlayer::Script::Create since
  // a custom allocator is used to create the objects and the pool replenished
  // automatically each frame as scripts are destroyed. These script objects are passed
  // to callbacks such as the property modified callback:
  // ============================================================================
  public abstract class ksPlayerScript : ksScript<ksPlayer, ksPlayerScript>
  {
    public ksPlayer Player
    {
      // Null when the script is not attached, which the members below check for.
      get { return ((IInternals) this).Parent; }
    }

    public ksRoom Room
    {
      get
      {
        if(Player != null)
        {
          return Player.Room;
        }

        return null;
      }
    }

    public ksClientTime Time
    {
      get
      {
        if(Room != null)
        {
          return Room.Time;
        }

        // Falls back to zero time when the script has no player or room.
        return ksClientTime.Zero;
      }
    }

    public ksPropertyMap Properties
    {
      get
      {
        if(Player != null)
        {
          return Player.Properties;
        }
        return null;
      }
    }
  }
}
