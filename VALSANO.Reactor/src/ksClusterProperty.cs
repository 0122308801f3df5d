/*
 * Stores cached cluster values in a tree where each node keeps a value, a parent link and children
 * keyed by name, and dotted paths such as "a.b.c" are resolved relative to the node a call starts
 * from. Lookups, inserts and removals descend one key at a time; each node locks its own
 * ReaderWriterLockSlim and keeps it held while the call recurses into the child, so these
 * operations lock a parent before its child. SetProperty creates missing intermediate nodes on the
 * way down. RemoveProperty(string) detaches a node and then Prune drops nodes left with neither
 * value nor children, and the child and descendant iterators hold a read lock for as long as they
 * are being enumerated.
 */
using System.Collections.Generic;
using System.Threading;

namespace VALSANO.Reactor
{
  /// <summary>
  /// Property for distributed caching system that is used for storing and querying data in the cluster.
  /// </summary>
  public class ksClusterProperty
  {
    /// <summary>
    /// Splits paths into keys; Path joins keys with a literal "." that must stay equal to this
    /// character.
    /// </summary>
    internal const char HIERARCHY_SEPARATOR = '.';

    public enum ActionTypes : byte
    {
      UNKNOWN = 0,
      GET = 1,
      SET = 2,
      DELETE = 3
    }

    public enum ReadCache : byte
    {
      /// <summary>
      /// Get was processed by fast lane and has not been stored in the persistant representation.
      /// </summary>
      CACHE = 0,

      /// <summary>
      /// Get was stored and loaded in to fast lane from persistant representation.
      /// </summary>
      STORE = 1,

      HIT = 2,

      /// <summary>Reads the fast lane first.</summary>
      CacheFirst = CACHE
    }

    public enum WriteCache : byte
    {
      /// <summary>
      /// Set was processed by fast lane and has not been stored in the persistant representation.
      /// </summary>
      CACHE = 0,

      /// <summary>
      /// Set was stored and updated in persistant representation.
      /// </summary>
      STORE = 1,

      /// <summary>Updates the persistant representation.</summary>
      Update = STORE
    }

    public enum DeleteCache : byte
    {
      /// <summary>
      /// Delete was processed by fast lane and will be removed from persistant representation.
      /// </summary>
      CACHE = 0,

      /// <summary>
      /// Delete was stored and removed from persistant representation.
      /// </summary>
      STORE = 1,

      /// <summary>Removes from the fast lane, and later from the persistant representation.</summary>
      CacheRemoved = CACHE
    }

    /// <summary>
    /// Name of this node in its parent's m_children; SetProperty overwrites it with the last path
    /// segment when it inserts a node.
    /// </summary>
    private string m_key;

    /// <summary>
    /// Null for a root node and for a node detached by RemoveProperty.
    /// </summary>
    private ksClusterProperty m_parent;

    /// <summary>
    /// Null means the node has no value, and Prune removes such nodes once they also have no
    /// children.
    /// </summary>
    private ksMultiType m_value;

    private bool m_isPeristent;

    /// <summary>
    /// Assigned only while the node has a value; see the Expiry setter.
    /// </summary>
    private long m_expiry;

    /// <summary>
    /// Unique key that API writer defined to identify the property.
    /// </summary>
    internal string Key
    {
      get
      {
        return m_key;
      }
      set
      {
        m_key = value;
      }
    }

    /// <summary>
    /// TTL for the value represented by this property.
    /// </summary>
    internal long Expiry
    {
      get
      {
        try
        {
          m_lock.EnterReadLock();

          return m_expiry;
        }
        finally
        {
          m_lock.ExitReadLock();
        }
      }
      // Applies the same expiry to the whole subtree, but each node stores it only if it has a
      // value: setting 30 on a valueless node with one valued child leaves the node's own m_expiry
      // unchanged and gives the child 30.
      set
      {
        try
        {
          m_lock.EnterWriteLock();

          // If this property has a value, set it up for TTL.

          if (HasValue)
          {
            m_expiry = value;
          }

          // If this property has children, iterate them setting up their TTL.

          if (m_children != null)
          {
            foreach (var child in m_children)
            {
              // Each child takes its own write lock while this node still holds its lock, so the
              // subtree is locked from the parent downward.
              child.Value.Expiry = value;
            }
          }
        }
        finally
        {
          m_lock.ExitWriteLock();
        }
      }
    }

    /// <summary>
    /// If set, this parameter indicates whether or not the value is in the cache or if it is in our persistent store.
    /// </summary>
    internal bool IsPersistent
    {
      get
      {
        return m_isPeristent;
      }
      set
      {
        m_isPeristent = value;
      }
    }

    /// <summary>
    /// Built by walking Parent links up to the root; a parent whose path is null or empty
    /// contributes nothing, so under an unnamed root the chain root, "a", "b" gives "a.b" with no
    /// leading dot.
    /// </summary>
    internal string Path
    {
      get
      {
        var parent = Parent;

        if (parent == null)
        {
          return m_key;
        }
        else
        {
          var parentPath = parent.Path;

          if (string.IsNullOrEmpty(parentPath))
          {
            return Key;
          }

          return parentPath + "." + m_key;
        }
      }
    }

    internal bool HasValue
    {
      get
      {
        return m_value != null;
      }
    }

    internal ksClusterProperty Parent
    {
      get
      {
        try
        {
          m_lock.EnterReadLock();

          return m_parent;
        }
        finally
        {
          m_lock.ExitReadLock();
        }
      }
      set
      {
        try
        {
          m_lock.EnterWriteLock();

          m_parent = value;
        }
        finally
        {
          m_lock.ExitWriteLock();
        }
      }
    }

    /// <summary>
    /// Returns the live dictionary without taking the lock, unlike ChildCount.
    /// </summary>
    internal Dictionary<string, ksClusterProperty> Children
    {
      get
      {
        return m_children;
      }
    }

    internal ksMultiType Value
    {
      get
      {
        try
        {
          m_lock.EnterReadLock();

          return m_value;
        }
        finally
        {
          m_lock.ExitReadLock();
        }
      }
      set
      {
        try
        {
          m_lock.EnterWriteLock();

          m_value = value;
        }
        finally
        {
          m_lock.ExitWriteLock();
        }
      }
    }

    /// <summary>
    /// Performs the same lookup as GetProperty(path): the path is resolved relative to this node,
    /// and the result is null when any segment is missing.
    /// </summary>
    internal ksClusterProperty this[string path]
    {
      get
      {
        return GetProperty(path);
      }
    }

    internal int ChildCount
    {
      get
      {
        try
        {
          m_lock.EnterReadLock();

          return (m_children == null) ? 0 : m_children.Count;
        }
        finally
        {
          m_lock.ExitReadLock();
        }
      }
    }

    /// <summary>
    /// Created together with the node, so every node starts with an empty, non-null children map.
    /// </summary>
    private Dictionary<string, ksClusterProperty> m_children = new Dictionary<string, ksClusterProperty>();

    /// <summary>
    /// There is a potential for multiple client read requests and must be protected. In the case of writes from the client and from 
    /// the cache sync thread that are processing a server response, they should be serialized to avoid overwriting with out of date data.
    /// </summary>
    private ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

    internal ksClusterProperty()
    {
    }

    internal ksClusterProperty(string key)
    {
      m_key = key;
    }

    internal ksClusterProperty(string key, ksMultiType value)
    {
      m_key = key;
      m_value = value;
    }

    /// <summary>
    /// Update this property with the data from the given property.
    /// </summary>
    internal bool Update(ksClusterProperty property)
    {
      // Copies only the value; this node's key, parent, children, expiry and persistence flag stay
      // as they were, and the method returns true whenever it completes.
      try
      {
        m_lock.EnterWriteLock();

        m_value = property.m_value;

        return true;
      }
      finally
      {
        m_lock.ExitWriteLock();
      }
    }

    /// <summary>
    /// Given a path, get the property at that location or null if it does not exist.
    /// </summary>
    internal ksClusterProperty GetProperty(string path)
    {
      // Split keeps empty segments, which the array overload skips, so ".a..b" splits into ["",
      // "a", "", "b"] and finds the same node as "a.b".
      return GetProperty(path.Split(HIERARCHY_SEPARATOR));
    }

    /// <summary>
    /// Given an array of ordered keys for this property hierarchy, get the property that the keys refer to.
    /// </summary>
    internal ksClusterProperty GetProperty(string[] keys, int depth = 0)
    {
      // Running past the last key without a match yields null.
      if (keys == null || keys.Length <= depth)
      {
        return null;
      }

      if (string.IsNullOrEmpty(keys[depth]))
      {
        return GetProperty(keys, depth + 1);
      }

      try
      {
        m_lock.EnterReadLock();

        ksClusterProperty result = null;

        // Get the child if it exists.

        if (m_children.TryGetValue(keys[depth], out result))
        {
          // If we are at the end of the keys, return the property, otherwise, check among the children
          // at the next key depth.

          if (IsLastKey(keys, depth))
          {
            // The child was found and this was the last key, so the child itself is the result.
            return result;
          }
          else
          {
            // Recurses while still holding this node's read lock, so every node on the path stays
            // read-locked until the whole descent finishes.
            return result.GetProperty(keys, depth + 1);
          }
        }
      }
      finally
      {
        m_lock.ExitReadLock();
      }

      return null;
    }

    /// <summary>
    /// Given a new property, set the value of the current (this) property if the property is the same instance or
    /// set the value of the property this call is on to the new property if the name matches.
    /// </summary>
    internal ksClusterProperty SetProperty(ksClusterProperty property)
    {
      if (property == null)
      {
        return null;
      }

      // The property's own Key serves as the path, so a key such as "a.b" places the property
      // under a child "a" and renames it to "b".
      return SetProperty(property.Key, property);
    }

    /// <summary>
    /// Update the data in the property given path
    /// </summary>
    internal ksClusterProperty SetProperty(string path, ksClusterProperty property)
    {
      // Build the collection of path keys.

      List<string> keys = null;

      // A path that is empty after trimming separators, such as "..", returns null and leaves the
      // tree untouched.
      if (ParsePath(path, out keys) == true)
      {
        return SetProperty(keys, property, 0);
      }

      return null;
    }

    private static bool IsLastKey(string[] keys, int depth)
    {
      for (int i = depth + 1; i < keys.Length; ++i)
      {
        if (!string.IsNullOrEmpty(keys[i]))
        {
          return false;
        }
      }

      return true;
    }

    private bool ParsePath(string path, out List<string> keys)
    {
      // Trims leading and trailing separators, so "x.y." becomes "x.y" and is scanned into ["x",
      // "y"]; doubled inner separators still produce empty keys, which SetProperty skips.
      path = path.Trim(HIERARCHY_SEPARATOR);
      keys = null;

      if (string.IsNullOrEmpty(path))
      {
        return false;
      }

      keys = new List<string>();

      int lastIndex = 0;
      int scanAdvance = 0;

      // At each separator, the text since lastIndex becomes a key and scanning restarts just after
      // the separator.
      while (lastIndex + scanAdvance < path.Length)
      {
        if (path[lastIndex + scanAdvance] == HIERARCHY_SEPARATOR)
        {
          keys.Add(path.Substring(lastIndex, scanAdvance));
          lastIndex += scanAdvance + 1;
          scanAdvance = 0;
        }
        else
        {
          ++scanAdvance;
        }
      }

      // Adds the final segment, which has no separator after it.
      if (lastIndex < path.Length)
      {
        keys.Add(path.Substring(lastIndex));
      }

      return true;
    }

    /// <summary>
    /// Given an array of ordered keys for this property hierarchy, set the property that the keys refer to.
    /// </summary>
    internal ksClusterProperty SetProperty(List<string> keys, ksClusterProperty property, int depth = 0)
    {
      if (keys == null || keys.Count <= depth)
      {
        return null;
      }

      if (string.IsNullOrEmpty(keys[depth]))
      {
        return SetProperty(keys, property, depth + 1);
      }

      try
      {
        // The upgradeable read lock lets plain readers continue while only one setter or remover
        // at a time passes this node, and it can be raised to a write lock below without being
        // released first.
        m_lock.EnterUpgradeableReadLock();

        ksClusterProperty result = null;

        // Get the child if it exists.

        m_children.TryGetValue(keys[depth], out result);

        // When the target already exists, its value is replaced in place and the existing node is
        // returned; the argument itself is not inserted in that case.
        if (result != null)
        {
          // If we are not at the end of the keys, recurse.

          if (keys.Count - 1 > depth)
          {
            return result.SetProperty(keys, property, depth + 1);
          }
          else
          {
            // If we have hit the end of the keys, the result is that this path refers to this object.  Update its data.

            if (result.Update(property))
            {
              return result;
            }
            else
            {
              return null;
            }
          }
        }
        else
        {
          try
          {
            // Otherwise, this location does not yet exist.  Continue making properties until it does.

            m_lock.EnterWriteLock();

            // An intermediate node is created without a value, so Prune can remove it if nothing
            // is ever stored beneath it.
            if (keys.Count - 1 > depth)
            {
              // If we have not hit the end of the keys, create new child.

              result = new ksClusterProperty(keys[depth]);
              result.Parent = this;

              m_children.Add(result.Key, result);

              // Continue setting the data.

              return result.SetProperty(keys, property, depth + 1);
            }
            else
            {
              // If we have hit the end of the keys, the result should be this property.

              property.Key = keys[depth];
              // In this branch the caller's own object joins the tree, and its Key and Parent are
              // changed to fit the new position.
              property.Parent = this;
              // This cannot collide with an existing key: the lookup above found none, and the
              // upgradeable lock keeps other setters and removers out of this node in the
              // meantime.
              m_children.Add(property.Key, property);

              // And the result is the given property.

              return property;
            }
          }
          finally
          {
            m_lock.ExitWriteLock();
          }
        }
      }
      finally
      {
        m_lock.ExitUpgradeableReadLock();
      }
    }

    /// <summary>
    /// Remove the property that the given path points to.
    /// </summary>
    internal ksClusterProperty RemoveProperty(string path)
    {
      var result = RemoveProperty(path.Split(HIERARCHY_SEPARATOR));

      // Prune starts from this node, so it clears empty nodes anywhere below it as well as along
      // the removed path: removing "a.b" when "a" has no value and no other children removes "a"
      // too.
      Prune();

      return result;
    }

    /// <summary>
    /// Given an array of ordered keys for this property hierarchy, remove the property that the keys refer to.
    /// </summary>
    internal ksClusterProperty RemoveProperty(string[] keys, int depth = 0)
    {
      if (keys == null || keys.Length <= depth)
      {
        return null;
      }

      if (string.IsNullOrEmpty(keys[depth]))
      {
        return RemoveProperty(keys, depth + 1);
      }

      // Intermediate levels only need a read lock, because nothing changes at these levels.
      if (!IsLastKey(keys, depth))
      {
        try
        {
          m_lock.EnterReadLock();

          ksClusterProperty result = null;

          // Get the child if it exists.

          if (m_children.TryGetValue(keys[depth], out result))
          {
            // Recurse to continue down the tree structure.

            return result.RemoveProperty(keys, depth + 1);
          }
          else
          {
            // Otherwise, there is no such child, meaning there is no matching result for this path.

            return null;
          }
        }
        finally
        {
          m_lock.ExitReadLock();
        }
      }
      else
      {
        // If we have hit the end of the keys, the result is that this path refers to this object.

        try
        {
          m_lock.EnterUpgradeableReadLock();

          ksClusterProperty result = null;

          // Get the child if it exists.

          if (m_children.TryGetValue(keys[depth], out result))
          {
            // Remove the child.

            try
            {
              m_lock.EnterWriteLock();

              // Detaches the node while its own children stay attached to it, so the returned
              // subtree remains whole.
              result.Parent = null;
              m_children.Remove(result.Key);

              return result;
            }
            finally
            {
              m_lock.ExitWriteLock();
            }
          }
          else
          {
            // Otherwise, there is no such child, meaning there is no matching result for this path.

            return null;
          }
        }
        finally
        {
          m_lock.ExitUpgradeableReadLock();
        }
      }
    }

    /// <summary>
    /// Removes child properties that are no longer of use (have no value and no children).
    /// </summary>
    internal void Prune()
    {
      // Holds this node's write lock while pruning the children depth first, so a child whose own
      // children were all pruned already has ChildCount 0 when it is checked and is removed in the
      // same pass.
      try
      {
        m_lock.EnterWriteLock();

        if (m_children.Count > 0)
        {
          // Keys are collected first and removed after the loop, because removing entries from a
          // Dictionary while enumerating it throws.
          List<string> pruned = new List<string>();

          foreach (var child in m_children)
          {
            child.Value.Prune();

            if (child.Value.ChildCount == 0 && child.Value.HasValue == false)
            {
              pruned.Add(child.Key);
            }
          }

          foreach (var key in pruned)
          {
            m_children.Remove(key);
          }
        }
      }
      finally
      {
        m_lock.ExitWriteLock();
      }
    }

    /// <summary>
    /// Lazy iterator: the read lock is taken on the first MoveNext and released when enumeration
    /// ends or the enumerator is disposed, as foreach does on break; recursion support lets the
    /// loop body read this node's Value or ChildCount, but taking this node's write lock inside the
    /// loop fails.
    /// </summary>
    internal IEnumerable<ksClusterProperty> ForEachChild()
    {
      try
      {
        m_lock.EnterReadLock();

        if (m_children != null)
        {
          foreach (var child in m_children)
          {
            yield return child.Value;
          }
        }
      }
      finally
      {
        m_lock.ExitReadLock();
      }
    }

    /// <summary>
    /// Walks the tree pre-order, depth first: for a node with child b that has child c, it yields b
    /// and then c, and the read locks of every node on the current branch stay held while deeper
    /// nodes are visited.
    /// </summary>
    internal IEnumerable<ksClusterProperty> ForEachDescendant()
    {
      try
      {
        m_lock.EnterReadLock();

        if (m_children != null)
        {
          foreach (var pair in m_children)
          {
            yield return pair.Value;

            foreach (var sub in pair.Value.ForEachDescendant())
            {
              yield return sub;
            }
          }
        }
      }
      finally
      {
        m_lock.ExitReadLock();
      }
    }

    /// <summary>
    /// Yields the parent, then the grandparent, and so on up to the root; each node's lock is held
    /// only while its parent link is read, so no lock is held while moving up.
    /// </summary>
    internal IEnumerable<ksClusterProperty> ForEachAncestor()
    {
      ksClusterProperty parent = null;

      try
      {
        m_lock.EnterReadLock();

        parent = m_parent;
      }
      finally
      {
        m_lock.ExitReadLock();
      }

      if (parent != null)
      {
        yield return parent;

        foreach (var ancestor in parent.ForEachAncestor())
        {
          yield return ancestor;
        }
      }
    }
  }
}
