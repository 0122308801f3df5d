/*
 * Generic tree node that keeps a parent reference and a linked list of children. T is the deriving
 * type, so parents and children come back already typed. The public AddChild, InsertChild and
 * RemoveChild delegate to protected Perform methods, which hold the checks and do the relinking.
 * Attaching first detaches the child through PerformDetach, so a node sits in at most one child
 * list. Traversals are lazy iterators, and the ForEach methods let the callback prune subtrees.
 */
using System.Collections;
using System.Collections.Generic;

namespace VALSANO.Reactor
{
    /// <summary>
    /// ksHierarchyObject is an intrusive doubly-linked list that allows for organizing objects in a tree-like structure.  
    /// ksHierarchyObject provides no public methods for modifying the hierarchy directly. This is to enable derived
    /// classes to decide how that would occur and providing appropriate responses and logic is necessary.
    /// For example, ksGameObject allows custom creation and destruction behavior which would require modifications 
    /// beyond those possible if hierarchy modification was allowed at the ksHierarchyObject level.
    /// </summary>
    /// <typeparam name="T">The type that derives ksHierarchyObject so that Hierarchy objects refer to the proper type.</typeparam>
    public class ksHierarchyObject<T> where T : ksHierarchyObject<T>
    {
        /// <summary>
        /// Return true to descend into the visited object's children, false to skip them.
        /// </summary>
        public delegate bool ForEachCallback(T obj);

        protected T m_parent;
        /// <summary>
        /// Read-only view over m_children, created once in the constructor.
        /// </summary>
        private ksConstList<T> m_constChildren;
        public T Parent { get { return m_parent; } }

        public ksConstList<T> Children
        {
            get
            {
                return m_constChildren;
            }
        }

        public IEnumerable<T> Descendants
        {
            get
            {
                // Depth-first, with each parent before its children. For A with children B (which
                // has child C) and D, A.Descendants yields B, C, D. Each level adds a nested
                // iterator, so deeper items cost more to reach.
                foreach (T child in m_children)
                {
                    yield return child;

                    foreach (T child2 in child.Descendants)
                        yield return child2;
                }
            }
        }

        public IEnumerable<T> SelfAndDescendants
        {
            get
            {
                // Requires this object to actually be a T; the cast throws otherwise.
                yield return (T)this;
                foreach (T child2 in Descendants)
                    yield return child2;
            }
        }

        public IEnumerable<T> Ancestors
        {
            get
            {
                // Starts at the parent, so the object itself is excluded; the walk ends at the
                // root, whose parent is null.
                T ascendant = m_parent;

                while (ascendant != null)
                {
                    yield return ascendant;
                    ascendant = ascendant.Parent;
                }
            }
        }

        public IEnumerable<T> SelfAndAncestors
        {
            get
            {
                yield return (T)this;
                foreach (T child2 in Ancestors)
                    yield return child2;
            }
        }

        /// <summary>
        /// The hierarchy uses a doubly-linked list to allow for quick removal of a child from its parent.
        /// </summary>
        protected ksLinkedList<T> m_children = new ksLinkedList<T>();
        public ksHierarchyObject()
        {
            m_constChildren = new ksConstList<T>(m_children); //quick and dirty.  the linked list doesn't change for the lifetime of this 
        }

        #region Hierarchy Modification
        /// <summary>
        /// Attach a new child to the end of this object's list of children.  This hierarchy
        /// object uses an intrusive double-linked list to maintain its hierarchy.  Every time
        /// a child is added, all ell children hold a reference to their parent and their parent
        /// provides a list of each individual child.
        /// <para>One link flow is this one:  Object -> Children -> Child1 -> Child2 -> Child3 -> null;</para>
        /// <para>Another link flow (performed externally) where Child2 is to be re-parented beneath Child1 is:</para>
        /// <para>Object -> Children -> Child1 -> Child3 -> null;</para>
        /// This function also attempts to prevent cyclical references by checking whether or not the specified child is
        /// already an ancestor of this hierarchy.
        /// </summary>
        /// <param name="child">The new child to attach.</param>
        /// <returns></returns>
        public virtual bool AddChild(T child)
        {
            // Overrides can add behaviour around the add; the checks themselves live in
            // PerformAddChild.
            return PerformAddChild(child);
        }
        /// <summary>
        /// Attach a new child to the end of this object's list of children. Protected version of the public AddChild function.
        /// </summary>
        /// <param name="child">The new child to attach.</param>
        /// <returns></returns>
        protected virtual bool PerformAddChild(T child)
        {
            if (child == null)
                throw new System.ArgumentNullException("child");

            // Re-adding an existing child or adding the object to itself is rejected rather than
            // moving the child to the end.
            if (child.Parent == this || child == this)
                return false;

            // If child is an ancestor of this object, attaching it here would close a loop. With A
            // above B, B.AddChild(A) returns false at this point.
            if (IsDescendantOf(child))
                return false;

            // Unlinks from any previous parent before relinking, so the child is never listed
            // under two parents. PerformDetach calls the old parent's PerformRemoveChild, not its
            // public RemoveChild.
            child.PerformDetach();
            child.m_parent = (T)this;

            m_children.Add(child);
            return true;
        }

        /// <summary>
        /// Insert a new child into this object's list of children.  See the AddChild comment for more information.
        /// </summary>
        /// <param name="index">The index within the child list to insert this new child. 
        /// Indixing works like many .NET Collections so the 0-based index will be valid from 0 to Count  (Inclusive).</param>
        /// <param name="child">The new child to attach.</param>
        /// <returns></returns>
        public virtual bool InsertChild(int index, T child)
        {
            return PerformInsertChild(index, child);
        }

        /// <summary>
        /// Insert a new child into this object's list of children. Protected version of the public InsertChild function.
        /// </summary>
        /// <param name="index">The index within the child list to insert this new child. 
        /// Indixing works like many .NET Collections so the 0-based index will be valid from 0 to Count  (Inclusive).</param>
        /// <param name="child">The new child to attach.</param>
        /// <returns></returns>
        protected virtual bool PerformInsertChild(int index, T child)
        {
            if (child == null)
                throw new System.ArgumentNullException("child");

            if (child.Parent == this || child == this)
                return false;

            if (IsDescendantOf(child))
                return false;

            // Checked after the parent and cycle tests but before any relinking, so a bad index
            // leaves the child where it was. Example: with 3 children, indexes 0 to 3 are
            // accepted, and 3 means the end.
            if ( index < 0 || index > m_children.Count )
                return false;

            // child.Parent is known not to be this, so detaching from its old parent cannot shift
            // the indexes of this list.
            child.PerformDetach();
            child.m_parent = (T)this;

            m_children.Insert(index, child);
            return true;
        }

        /// <summary>
        /// Remove a child reference from our list of children. 
        /// </summary>
        /// <param name="child">The child to remove.</param>
        /// <returns>True on success, false if failure.</returns>
        public virtual bool RemoveChild(T child)
        {
            return PerformRemoveChild(child);
        }
        
        /// <summary>
        /// Remove a child reference from our list of children. Protected version of the public RemoveChild function.
        /// </summary>
        /// <param name="child">The child to remove.</param>
        /// <returns>True on success, false if failure.</returns>
        protected virtual bool PerformRemoveChild(T child)
        {
            if (child == null)
                throw new System.ArgumentNullException("child");

            //remove ourself as a child and also remove our ref to our parent
            //this will turn this node into an island, serving the root of its
            //own hierarchy tree.  if you want to destroy this new tree, call Destroy.
            if ( m_children.Remove(child) )
            {
                // default(T) is null, because T is a class type.
                child.m_parent = default(T);
                return true;
            }
            // A child not in this list returns false, and its parent link is left alone.
            return false;
        }

        /// <summary>
        /// Remove the hierarchy object from its parent if it has one.  Detaching has
        /// no effect on this object's child hierarchy.
        /// </summary>
        public virtual void Detach()
        {
            // Goes through the parent's public, overridable RemoveChild, unlike PerformDetach.
            if (m_parent != null)
                m_parent.RemoveChild((T)this);
        }

        /// <summary>
        /// Protected-friendly version of the Detach function. 
        /// </summary>
        protected virtual void PerformDetach()
        {
            if (m_parent != null)
                m_parent.PerformRemoveChild((T)this);
        }
        #endregion

        #region Utility
        /// <summary>
        /// Determine if this hierarchy object is a descendant of another object within the
        /// entire object hierarchy.
        /// </summary>
        /// <param name="obj">The potential parent object to test for.</param>
        /// <returns>True if descendent.  False otherwise.</returns>
        public bool IsDescendantOf(T obj)
        {
            // A null candidate is never an ancestor.
            if (obj == null)
                return false;

            //walk the list of parents
            foreach ( T parent in Ancestors )
            {
                //we found the specified parent in our
                //list of parents thus making us a descendant of them
                if (parent == obj)
                    return true;
            }

            // Reached after walking to the root without a match; an object is not its own
            // descendant, because Ancestors skips self.
            return false;
        }

        /// <summary>
        /// Iterate over the descendants (not self) of this hierarchy object using a delegate for the callback.
        /// </summary>
        /// <param name="callback">A callback delegate to call on each descendant.</param>
        public void ForEachDescendant(ForEachCallback callback)
        {
            foreach ( T child in m_children)
            {
                // A false return prunes only that child's subtree, and later siblings are still
                // visited. Example: for A with children B (child C) and D, returning false for B
                // visits B and D but not C.
                if ( callback(child) )
                    child.ForEachDescendant(callback);
            }
        }

        /// <summary>
        /// Iterate over self and all descendants of this hierarchy object using a delegate for the callback.
        /// </summary>
        /// <param name="callback">A callback delegate to call on self and each descendant.</param>
        public void ForSelfAndDescendants(ForEachCallback callback)
        {
            // A false return for self skips every descendant.
            if (callback((T)this))
                ForEachDescendant(callback);
        }
        #endregion
    }

    /// <summary>
    ///  Basic non-derived hierarchy object.  Event object should derive from ksHierarchyObject.
    /// </summary>
    public class ksHierarchyObject : ksHierarchyObject<ksHierarchyObject>
    {
    }
}
