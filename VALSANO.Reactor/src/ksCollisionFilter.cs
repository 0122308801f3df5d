/*
 * Holds three 32-bit layer masks that decide how physics queries treat the colliders they hit:
 * Group is the layers this filter is on, Collide the layers it blocks, and Notify the layers it
 * reports as touches. Filter compares these masks with the hit collider's own filter and returns
 * BLOCK, TOUCH or NONE. The With methods return new filters with one mask changed, since the masks
 * have no public setters. A replaceable static Default starts on every layer, colliding with every
 * layer and notifying none, and equality and hashing compare the three masks by value.
 */
namespace VALSANO.Reactor
{
  /// <summary>
  /// Use this class to create and customize a CollisionFilter asset.  A CollisionFilter defines what colliders are likely to interact with each other by default.
  ///
  /// There are 32 available collision layers, which can be named in the object inspector.  These are mapped using the LayerName function.   A typical set up is to assign meaningful
  /// names to layers that the game designer should be concerned with.  For example, game items like "Character", "Obstacle", "Terrain", and so on.  For parts of the game where the
  /// interaction between item types is largely inconsequential, then those game items may be grouped into a more general layer, such as "Misc". The layers you name are up to the 
  /// designer and programmer.
  ///
  /// One way to imagine how this works is to think of each collider as residing on a layer, or multiple layers, at once.  Additionally, a single CollisionFilter can reside on multiple layers.
  /// Each layer is associated with an index, where the first layer is layer 0, the second layer is layer 1, and so on, up to layer 31, as an index and a bit mask.
  ///
  /// CollisionFilter objects are the lowest level representation of a CollisionFilter.  A CollisionFilter has 3 members that determine if a collider will hit another collider.  Group,
  /// Collide, and Notify.  These represent a 32 bit integer.  The bits of this integer represent individual layers.
  /// 
  /// Group is a mask of the layers that a CollisionFilter belongs to. 
  ///
  /// Collide is a mask of the layers that a CollisionFilter can interact with as though it is a solid object.  That is to say, that it will stop other objects from passing through it.
  ///
  /// Notify is a mask of the layers that a CollisionFilter can generate overlap notifications for in which both CollisionFilters can potentially pass through each other.
  ///
  /// As a mathematical operation, this check can be described as: ((A.Group & B.Collide) | (A.Notify & B.Group)) != 0, where A and B are CollisionFilters. 
  /// </summary>
  [UnityProxy("ksCollisionFilterAsset", false)]
  public sealed class ksCollisionFilter : ksScriptAsset, ksIQueryFilter
  {
    /// <summary>
    /// One bit per layer: bit 0 is layer 0, so 0b101 means layers 0 and 2.
    /// </summary>
    [ksEditable] private uint m_group;

    /// <summary>
    /// Layers this filter reports as TOUCH when no block applies.
    /// </summary>
    [ksEditable] private uint m_notify;

    /// <summary>
    /// Layers this filter blocks; a BLOCK also needs the other filter's collide mask to include
    /// this filter's group.
    /// </summary>
    [ksEditable] private uint m_collide;

    /// <summary>
    /// Created when the type is initialized, so Default has a value before any caller replaces it.
    /// </summary>
    private static ksCollisionFilter m_default = new ksCollisionFilter(0xFFFFFFFF, 0, 0xFFFFFFFF);

    /// <summary>
    /// Determines what collision filter by default to use for world/scene queries.  (read-write)
    /// </summary>
    public static ksCollisionFilter Default
    {
      get
      {
        return m_default;
      }
      set
      {
        // Null is ignored, so Default never returns null.
        if (value != null)
        {
          m_default = value;
        }
      }
    }

    /// <summary>
    /// A bitmask of the layers the CollisionFilter belongs to. (read-only)
    /// </summary>
    public uint Group
    {
      get { return m_group; }
    }

    /// <summary>
    /// A bitmask of the layers the CollisionFilter notifies other collision filters of overlap.
    /// (read-only)
    /// </summary>
    public uint Notify
    {
      get { return m_notify; }
    }

    /// <summary>
    /// A bitmask of the layers the CollisionFilter stops movement of or interacts with physically.
    /// (read-only)
    /// </summary>
    public uint Collide
    {
      get { return m_collide; }
    }

    /// <summary>
    /// Defines a default CollisionFilter which is similar to the values given by Physx' Default Filter Shader.
    /// </summary>
    public ksCollisionFilter() : this(0xFFFFFFFF, 0, 0xFFFFFFFF)
    {
    }

    /// <summary>
    /// Creates a new CollisionFilter.
    /// </summary>
    public ksCollisionFilter(uint group, uint notify, uint collide)
    {
      m_group = group;
      m_notify = notify;
      m_collide = collide;
    }

    /// <summary>
    /// Creates a new CollisionFilter from this one with the new group.  Does not modify the existing CollisionFilter object.
    /// </summary>
    public ksCollisionFilter WithGroup(uint group)
    {
      // Builds a new filter and copies the other two masks, so the current filter, including one
      // shared through Default, stays unchanged.
      return new ksCollisionFilter(group, Notify, Collide);
    }

    /// <summary>
    /// Creates a new CollisionFilter from this one with the new notify mask.  Does not modify the existing CollisionFilter object.
    /// </summary>
    public ksCollisionFilter WithNotify(uint notify)
    {
      return new ksCollisionFilter(Group, notify, Collide);
    }

    /// <summary>
    /// Creates a new CollisionFilter from this one with the new collide mask.  Does not modify the existing CollisionFilter object.
    /// </summary>
    public ksCollisionFilter WithCollide(uint collide)
    {
      return new ksCollisionFilter(Group, Notify, collide);
    }

    /// <summary>
    /// Performs the collision filter test and categorizes it according to ksQueryHitTypes bitmask.
    /// </summary>
    public ksQueryHitTypes Filter(ksICollider queryCollider, ksICollider hitCollider, ksQueryResultTypes resultType, 
      ksBaseQueryParams args)
    {
      // The hit collider's own filter supplies the other side of each mask test.
      var filter = hitCollider.CollisionFilter;

      // BLOCK needs a non-trigger collider and a match in both directions: this filter with Group
      // 0b01 and Collide 0b10 against a hit filter with Group 0b10 and Collide 0b01 gives 0b10 &
      // 0b10 and 0b01 & 0b01, both nonzero.
      if (hitCollider.IsTrigger == false && (filter.Group & Collide) != 0x0
        && (filter.Collide & Group) != 0x0)
      {
        return ksQueryHitTypes.BLOCK;
      }
      else if ((filter.Group & Notify) != 0x0)
      {
        // This test runs only after BLOCK fails, so triggers and one-way matches can still touch:
        // a trigger with Group 0b100 against a Notify of 0b100 gives TOUCH.
        return ksQueryHitTypes.TOUCH;
      }
      else
      {
        return ksQueryHitTypes.NONE;
      }
    }

    /// <summary>
    /// Returns a description of the collision filter.
    /// </summary>
    public override string ToString()
    {
      return "(Group: " + Group.ToString() + ", Notify: " + Notify.ToString() + ", Collide: " + Collide.ToString()
        + ")";
    }


    /// <summary>
    /// Compares two collision filters.
    /// </summary>
    public static bool operator ==(ksCollisionFilter lhs, ksCollisionFilter rhs)
    {
      // Casting to object keeps the null checks from calling this operator again.
      if ((object)lhs == null)
      {
        if ((object)rhs == null)
        {
          return true;
        }
        else
        {
          return false;
        }
      }
      else
      {
        if ((object)rhs == null)
        {
          return false;
        }

        // Value equality: two separately created filters with the same three masks compare equal.
        return lhs.Group == rhs.Group && lhs.Notify == rhs.Notify && lhs.Collide == rhs.Collide;
      }
    }

    /// <summary>
    /// Determines if two collision filters are not equal.
    /// </summary>
    public static bool operator !=(ksCollisionFilter lhs, ksCollisionFilter rhs)
    {
      return !(lhs == rhs);
    }

    /// <summary>
    /// Checks if the given object is a collision filter and if it equals this one.
    /// </summary>
    public override bool Equals(object obj)
    {
      // Null and objects of other types are unequal; otherwise the == operator compares the masks.
      if (obj is ksCollisionFilter == false)
        return false;

      return this == (ksCollisionFilter)obj;
    }

    /// <summary>
    /// Gets the hash code of this collision filter.
    /// </summary>
    public override int GetHashCode()
    {
      // Combines the masks with a factor of 7, and a uint's hash code is its bits read as an int:
      // Group 1, Notify 0, Collide 1 gives (1 * 7 + 0) * 7 + 1 = 50, and the all-ones Default
      // gives (-1 * 7 + 0) * 7 - 1 = -50, so equal filters hash equally.
      return ((Group.GetHashCode() * 7 + Notify.GetHashCode()) * 7 + Collide.GetHashCode());
    }
  }
}
