/*
 * Holds one collision result from a character-controller move: the collider that was hit, the
 * contact point and surface normal, and the direction and distance moved. Public code can only
 * read these values, because the setters and m_point are internal, so they are filled in by the
 * full constructor or by code in the same assembly.
 */
using System.Runtime.CompilerServices;

namespace VALSANO.Reactor
{
  /// <summary>
  /// This object contains details of the collision between the CharacterController and other colliders.
  /// </summary>
  public class ksCharacterControllerColliderHit
  {
    private ksICollider m_collider;

    /// <summary>
    /// Internal rather than private, so code in the same assembly can assign the point directly
    /// instead of going through the Point setter.
    /// </summary>
    internal ksVector3 m_point;

    private ksVector3 m_normal;

    private ksVector3 m_moveDirection;

    private float m_moveLength;

    /// <summary>
    /// The collider that was hit by the controller.
    /// </summary>
    public ksICollider Collider
    {
      get
      {
        return m_collider;
      }
      internal set
      {
        m_collider = value;
      }
    }

    /// <summary>
    /// The impact point in world space.
    /// </summary>
    public ksVector3 Point
    {
      get
      {
        return m_point;
      }
      internal set
      {
        m_point = value;
      }
    }

    /// <summary>
    /// The normal of the surface we collided with in world space.
    /// </summary>
    public ksVector3 Normal
    {
      get
      {
        return m_normal;
      }
      internal set
      {
        m_normal = value;
      }
    }

    /// <summary>
    /// The direction the CharacterController was moving in when the collision occurred.
    /// </summary>
    public ksVector3 MoveDirection
    {
      get
      {
        return m_moveDirection;
      }
      internal set
      {
        m_moveDirection = value;
      }
    }

    /// <summary>
    /// How far the character has travelled until it hit the collider.
    /// </summary>
    public float MoveLength
    {
      get
      {
        return m_moveLength;
      }
      internal set
      {
        m_moveLength = value;
      }
    }

    /// <summary>
    /// Leaves every field at its default value, to be filled in afterwards through the internal
    /// setters.
    /// </summary>
    public ksCharacterControllerColliderHit()
    {
    }

    public ksCharacterControllerColliderHit(ksICollider hitCollider, ksVector3 point, ksVector3 normal,
      ksVector3 moveDirection, float moveLength)
    {
      m_collider = hitCollider;
      m_point = point;
      m_normal = normal;
      m_moveDirection = moveDirection;
      m_moveLength = moveLength;
    }
  }
}
