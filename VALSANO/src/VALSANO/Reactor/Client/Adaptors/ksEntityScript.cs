namespace VALSANO.Reactor.Client.Adaptors
{
  // ============================================================================
  // ksEntityScript: Each ksEntity in a room owns a list of ksEntityScript objects.
  // The list is populated by filling ksEntity::Scripts with objects in the
  // ksEntity::AttachScripts() overload. You must create new ksEntityScript objects
  // in the AttachScripts function exclusively using ksEntity::Script::Create since
  // a custom allocator is used to create the objects and the pool replenished
  // automatically each frame as scripts are destroyed. These script objects are passed
  // to callbacks such as the property modified callback:
  // ============================================================================
  public class ksEntityScript : ksScript<ksEntity, ksEntityScript>
  {
    public ksEntity Entity
    {
      // Null when the script is not attached, which the members below check for.
      get { return ((IInternals) this).Parent; }
    }

    public ksRoom Room
    {
      get
      {
        if(Entity != null)
        {
          return Entity.Room;
        }
        return null;
      }
    }
    
    public ksClientTime Time
    {
      get
      {
        if (Room != null)
        {
          return Room.Time;
        }
        // Falls back to zero time when the script has no entity or room.
        return ksClientTime.Zero;
      }
    }

    public ksPropertyMap Properties
    {
      get
      {
        if (Entity != null)
        {
          return Entity.Properties;
        }
        return null;
      }
    }

    public ksIReadOnlyTransform Transform
    {
      get
      {
        if(Entity != null)
        {
          return Entity.Transform;
        }
        return null;
      }
    }

    public ksIReadOnlyTransform2D Transform2D
    {
      get
      {
        if (Entity != null)
        {
          return Entity.Transform2D;
        }
        return null;
      }
    }
  }
}
