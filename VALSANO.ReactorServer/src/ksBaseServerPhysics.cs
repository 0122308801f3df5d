using UnityEngine;
using VALSANO.Reactor.Server.PhysX;

namespace VALSANO.Reactor.Server
{
  /// <summary>
  /// Server physics base class; setting Gravity pushes the value to the implementation through
  /// SyncGravity.
  /// </summary>
  public abstract class ksBaseServerPhysics : ksBasePhysics
  {
    #region Abstract Methods
    protected abstract void SyncGravity();
    public abstract void SyncMassProperties();
    #endregion Abstract Methods

    #region Class Types
    /// <summary>
    /// Returns whether the given rigid body should receive the explosion force.
    /// </summary>
    public delegate bool RigidBodyFilter(ksBaseRigidBody rigidBody);
    #endregion Class Types

    #region Class Methods
    /// <summary>
    /// Apply an outward force to all the rigid bodies in this room.  This call implements the PhysX
    /// API.
    /// Note: There are no checks to ensure that all the groups passed are valid, so be sure to make
    /// sure you know what groups you are hitting here
    /// </summary>
    /// <param name="origin">The origin of the explosion.</param>
    /// <param name="radius">The maximum radius that the force reaches.</param>
    /// <param name="force">The total force to apply to the rigid bodies.</param>
    /// <param name="falloff">The rate at which the force decreases with distance.
    /// Interpolation.Constant sets a constant falloff
    /// Default is Constant which is closest to the behavior in a true explosion.</param>
    /// <param name="groupMask">The group filtering mask to use.
    /// Use the Entity Group Mask to control what entities should be affected by the explosion.</param>
    /// <param name="upwardsModifier">A value that can be used to counteract the upwards tendency to
    /// fling objects in the air.
    /// Set this to a reasonable value to make the effect more believable.
    /// Set this to zero to turn off the modifier, and hence get the normal PhysX outwards explosion
    /// force represented by the origin.</param>
    /// <param name="mode">The mode to use when applying the explosion.</param>
    /// <param name="filter">A RigidBodyFilter to use to filter what rigid bodies will have a force applied to them</param>
    public abstract void ApplyExplosiveForce(ksVector3 origin, float radius, float force,
                                              ksMath.Interpolation falloff = ksMath.Interpolation.Constant,
                                              uint groupMask = uint.MaxValue,
                                              float upwardsModifier = 0.0f,
                                              ksForceMode mode = ksForceMode.Impulse,
                                              RigidBodyFilter filter = null);
    #endregion Class Methods

    #region Class Properties
    public ksVector3 Gravity
    {
      get
      {
        return m_gravity;
      }
      set
      {
        // The field is stored before SyncGravity so the sync reads the new value.
        m_gravity = value;
        SyncGravity();
      }
    }
    #endregion Class Properties
  }
}
