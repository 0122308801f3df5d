/*
 * Wraps a HashSet<T> so that each call that changes its contents raises OnModify once, after the
 * change is applied. Single-element methods rely on the bool that HashSet returns, bulk methods
 * compare Count before and after, and Set compares contents first. Calls that change nothing
 * therefore raise no notification. Queries pass straight through, and the public GetEnumerator
 * hands out the struct enumerator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
namespace VALSANO.Reactor
{
    /// <summary>
    /// ksHashSet wraps .NET's HashSet<typeparamref name="T"/> class, adding support for 
    /// notification of modification.
    /// </summary>
    /// <typeparam name="T">Type of elements in the collection.</typeparam>
    public class ksHashSet<T> : ICollection<T>, IEnumerable<T>
    {
        /// <summary>
        /// Modification notification delegate prototype.
        /// </summary>
        /// <param name="set">This collection that has been modified.</param>
        public delegate void ModifyHandler(ksHashSet<T> set);

        /// <summary>
        /// The underlying .NET collection.
        /// </summary>
        private HashSet<T> m_hashSet;

        /// <summary>
        /// Modification notification delegate. This event is invoked whenver the collection 
        /// structure is changed, i.e. an element is added or removed.
        /// </summary>
        public ModifyHandler OnModify;

        /// <summary>
        /// Gets the total number of elements in the collection.
        /// </summary>
        public int Count
        {
            get
            {
                return m_hashSet.Count;
            }
        }

        /// <summary>
        /// Gets whether or not the collection is read-only.  ksHashSet is never
        /// read-onlyl however, this is required to implement ICollection.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Initializes a new instance of the ksHashSet class 
        /// that is empty.
        /// </summary>
        public ksHashSet()
        {
            m_hashSet = new HashSet<T>();
        }

        /// <summary>
        /// Initializes a new instance of the ksHashSet class 
        /// that contains elements copied from the specified collection.
        /// </summary>
        /// <param name="elements">The collection to copy elements from.</param>
        public ksHashSet(IEnumerable<T> elements)
        {
            // Duplicates in elements collapse into one entry; no OnModify is raised, since no
            // handler can be attached yet.
            m_hashSet = new HashSet<T>(elements);
        }

        /// <summary>
        /// Adds the specified element to the collection, if it does not already exist.
        /// </summary>
        /// <param name="element">The element to add.</param>
        /// <returns>True if the element was added. Otherwise false.</returns>
        public bool Add(T element)
        {
            // HashSet.Add returns false for an element already present, so a duplicate neither
            // changes the set nor notifies.
            if (m_hashSet.Add(element))
            {
                // The handler runs after the element is in place, so it sees the new contents; an
                // exception it throws propagates with the set already changed.
                if (OnModify != null)
                    OnModify(this);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds each element in the collection.
        /// </summary>
        /// <param name="elements">The collection of elements to add.</param>
        public void Add(params T[] elements)
        {
            // The cast selects the IEnumerable overload rather than calling this params overload
            // again.
            Add((IEnumerable<T>)elements);
        }

        /// <summary>
        /// Adds each element in the collection.
        /// </summary>
        /// <param name="elements">The collection of elements to add.</param>
        public void Add(IEnumerable<T> elements)
        {
            // UnionWith reports nothing, so a change is detected through Count. Adding {1,2} to
            // {2,3} moves Count from 2 to 3 and notifies once; adding {2} leaves it at 2 and
            // raises nothing.
            int oldCount = Count;
            m_hashSet.UnionWith(elements);

            if (oldCount != Count)
            {
                if (OnModify != null)
                    OnModify(this);
            }
        }

        /// <summary>
        /// Removes the specified item, if it exists.
        /// </summary>
        /// <param name="element">The element to remove.</param>
        /// <returns>True if the element was removed. Otherwise false.</returns>
        public bool Remove(T element)
        {
            // An element that is not present returns false without notifying.
            if (m_hashSet.Remove(element))
            {
                if (OnModify != null)
                    OnModify(this);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the elements, if they exist.
        /// </summary>
        /// <param name="elements">The elements to remove.</param>
        public void Remove(params T[] elements)
        {
            Remove((IEnumerable<T>)elements);
        }

        /// <summary>
        /// Removes the elements, if they exist.
        /// </summary>
        /// <param name="elements">The elements to remove.</param>
        public void Remove(IEnumerable<T> elements)
        {
            // Example: removing {4,5} from {1,4} takes Count from 2 to 1 and notifies once;
            // removing {9} changes nothing and stays silent.
            int oldCount = Count;
            m_hashSet.ExceptWith(elements);

            if (oldCount != Count)
            {
                if (OnModify != null)
                    OnModify(this);
            }
        }

        /// <summary>
        /// Makes the collection match exactly the specified elements.
        /// </summary>
        /// <param name="elements">The elements that this collection should contain, therefore matching exactly.</param>
        public void Set(params T[] elements)
        {
            Set((IEnumerable<T>)elements);
        }

        /// <summary>
        /// Makes the collection match exactly the specified collection.
        /// </summary>
        /// <param name="elements">The collection that this collection should contain, therfore matching exactly.</param>
        public void Set(IEnumerable<T> elements)
        {
            // SetEquals ignores order and duplicates, so {1,2,2} against {2,1} raises nothing.
            // Otherwise the contents are replaced and OnModify fires once, not once per removal
            // and addition. elements must yield the same items each time, since it is read here
            // and again by UnionWith.
            if (!m_hashSet.SetEquals(elements))
            {
                m_hashSet.Clear();
                m_hashSet.UnionWith(elements);

                if (OnModify != null)
                    OnModify(this);
            }
        }

        /// <summary>
        /// Removes all elements from the collection.
        /// </summary>
        public void Clear()
        {
            // An empty set is left alone, so clearing it does not notify.
            if (Count != 0)
            {
                m_hashSet.Clear();

                if (OnModify != null)
                    OnModify(this);
            }
        }

        /// <summary>
        /// Determines if the specified element exists in the collection.
        /// </summary>
        /// <param name="element">The element to check for.</param>
        /// <returns>True if the element exists in the collection. Otherwise false.</returns>
        public bool Contains(T element)
        {
            return m_hashSet.Contains(element);
        }

        /// <summary>
        /// Determines if the collection contains all the specified elements.
        /// </summary>
        /// <param name="elements">The elements to check for.</param>
        /// <returns>True if each element exists in the collection. Otherwise false.</returns>
        public bool ContainsAll(params T[] elements)
        {
            return ContainsAll((IEnumerable<T>)elements);
        }

        /// <summary>
        /// Determines if the collection contains all the specified elements.
        /// </summary>
        /// <param name="elements">The elements to check for.</param>
        /// <returns>True if each element exists in the collection. Otherwise false.</returns>
        public bool ContainsAll(IEnumerable<T> elements)
        {
            // Stops at the first element not in the set; an empty sequence returns true.
            foreach (T element in elements)
            {
                if (!m_hashSet.Contains(element))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Determines if the collection contains any of the specified elements.
        /// </summary>
        /// <param name="elements">The elements to check for.</param>
        /// <returns>True if any element exists in the collection. Otherwise false.</returns>
        public bool ContainsAny(params T[] elements)
        {
            return ContainsAny((IEnumerable<T>)elements);
        }

        /// <summary>
        /// Determines if the collection contains any of the specified elements.
        /// </summary>
        /// <param name="elements">The elements to check for.</param>
        /// <returns>True if any element exists in the collection. Otherwise false.</returns>
        public bool ContainsAny(IEnumerable<T> elements)
        {
            // Stops at the first match; an empty sequence returns false.
            foreach (T element in elements)
            {
                if (m_hashSet.Contains(element))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Copies the elements of the collection to a provided array.
        /// </summary>
        /// <param name="array">The array to copy elements in the collection to.</param>
        /// <param name="arrayIndex">The 0-based index of where to start copying.</param>
        public void CopyTo(T[] array, int arrayIndex)
        {
            // Throws the standard HashSet exceptions for a null array, a negative index or too
            // little room after arrayIndex.
            m_hashSet.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>An IEnumerator that can be used to iterate through the collection.</returns>
        public HashSet<T>.Enumerator GetEnumerator()
        {
            // HashSet<T>.Enumerator is a struct, so foreach over a ksHashSet does not allocate;
            // the interface versions below return it boxed.
            return m_hashSet.GetEnumerator();
        }

        /// <summary>
        /// [ICollection<typeparamref name="T"/>] Adds the specified element to the collection.
        /// </summary>
        /// <param name="element">The element to add.</param>
        void ICollection<T>.Add(T element)
        {
            // Goes through Add so this path notifies too; the bool is dropped because
            // ICollection<T>.Add returns void.
            Add(element);
        }

        /// <summary>
        /// [IEnumerable<typeparamref name="T"/>] Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>An IEnumerator that can be used to iterate through the collection.</returns>
        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// [IEnumerable] Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>An IEnumerator that can be used to iterate through the collection.</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
