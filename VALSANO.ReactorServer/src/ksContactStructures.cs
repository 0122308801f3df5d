/*
 * Value types carrying the pair of entities and colliders in a physics event; ksContact adds the
 * contact point, impulse and normal, while ksOverlap holds only the pair. The internal
 * constructors copy each argument into the matching public field. They are passed by value to the
 * collision and overlap handlers in ksServerEvents.
 */
using UnityEngine;

namespace VALSANO.Reactor.Server
{
  public struct ksContact
  {
    public ksIServerEntity Entity0;
    public ksIServerEntity Entity1;
    public ksCollider Collider0;
    public ksCollider Collider1;

    public ksVector3 Point;
    public ksVector3 Impulse;
    public ksVector3 Normal;

    internal ksContact(ksIServerEntity entity0, ksIServerEntity entity1, ksCollider collider0,
                       ksCollider collider1, ksVector3 point, ksVector3 impulse, ksVector3 normal)
    {
      Entity0 = entity0;
      Entity1 = entity1;
      Collider0 = collider0;
      Collider1 = collider1;
      Point = point;
      Impulse = impulse;
      Normal = normal;
    }
  }

  public struct ksOverlap
  {
    public ksIServerEntity Entity0;
    public ksIServerEntity Entity1;
    public ksCollider Collider0;
    public ksCollider Collider1;

    internal ksOverlap(ksIServerEntity entity0, ksIServerEntity entity1,
                       ksCollider collider0, ksCollider collider1)
    {
      Entity0 = entity0;
      Entity1 = entity1;
      Collider0 = collider0;
      Collider1 = collider1;
    }
  }
}
