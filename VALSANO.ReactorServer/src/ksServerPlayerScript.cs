/*
 * Script attached to a server player that exposes the player and what hangs off it, reading the
 * parent through ksScript's IInternals interface. When the player or room is absent, each property
 * falls back: null for references, false for IsVirtual, and ksServerTime.Zero for Time.
 */
namespace VALSANO.Reactor.Server
{
  public class ksServerPlayerScript : ksScript<ksIServerPlayer, ksServerPlayerScript>
  {
    #region Class Properties
    public ksIServerPlayer Player
    {
      get
      {
        return ((ksScript<ksIServerPlayer, ksServerPlayerScript>.IInternals)this).Parent;
      }
    }

    public ksIServerRoom Room
    {
      get
      {
        return Player == null ? null : Player.Room;
      }
    }

    public bool IsVirtual
    {
      get
      {
        return Player == null ? false : Player.IsVirtual;
      }
    }

    public ksVirtualInput VirtualInput
    {
      get
      {
        // Non-virtual players yield null even if the player object has a VirtualInput.
        return Player == null || !Player.IsVirtual ? null : Player.VirtualInput;
      }
    }

    public ksServerTime Time
    {
      get
      {
        return Room == null ? ksServerTime.Zero : Room.Time;
      }
    }

    public ksPropertyMap Properties
    {
      get
      {
        return Player == null ? null : Player.Properties;
      }
    }

    public ksBaseServerPhysics Physics
    {
      get
      {
        return Room == null ? null : Room.Physics;
      }
    }
    #endregion Class Properties
  }
}
