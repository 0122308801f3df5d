/*
 * Script attached to a server entity that exposes its parent and the entity's room, time, physics,
 * properties and transforms. The parent is read through ksScript's explicit IInternals interface,
 * and every other property walks from it. Each returns null when the entity or room is missing,
 * except Time, which falls back to the shared ksServerTime.Zero.
 */
namespace VALSANO.Reactor.Server
{
  public class ksServerEntityScript : ksScript<ksIServerEntity, ksServerEntityScript>
  {
    #region Class Properties
    public ksIServerEntity Entity
    {
      get
      {
        return ((ksScript<ksIServerEntity, ksServerEntityScript>.IInternals)this).Parent;
      }
    }

    public ksIServerRoom Room
    {
      get
      {
        return Entity == null ? null : Entity.Room;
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

    public ksPropertyMap Properties
    {
      get
      {
        return Entity == null ? null : Entity.Properties;
      }
    }

    public ksTransform Transform
    {
      get
      {
        return Entity == null ? null : Entity.Transform;
      }
    }

    public ksTransform2D Transform2D
    {
      get
      {
        return Entity == null ? null : Entity.Transform2D;
      }
    }
    #endregion Class Properties
  }
}
