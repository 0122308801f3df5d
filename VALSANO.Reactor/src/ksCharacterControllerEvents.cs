/*
 * Declares the callback signature for handlers that receive character-controller collision hits.
 */
namespace VALSANO.Reactor
{
  public class ksCharacterControllerEvents
  {
    /// <summary>
    /// Handler method for collider hit events.
    /// </summary>
    public delegate void ColliderHitHandler(ksCharacterControllerColliderHit hit);
  }
}
