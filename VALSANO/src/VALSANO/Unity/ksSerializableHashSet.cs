/*
 * Keeps a HashSet for runtime use and a serialized List for Unity. Any call that changes the set
 * marks the list dirty, and OnBeforeSerialize copies mHash into mList only when it is dirty, so an
 * unchanged set skips the copy. OnAfterDeserialize rebuilds mHash from mList, dropping nulls and
 * collapsing duplicates. Outside the editor it then empties mList and marks it dirty so the next
 * serialization refills it; in the editor the list is kept as loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VALSANO.Unity
{
    [Serializable]
    public class ksSerializableHashSet<T> : ISet<T>, ISerializationCallbackReceiver
    {
        HashSet<T> mHash = new HashSet<T>();
        [SerializeField]
        List<T> mList = new List<T>();

        bool mListDirty = false;

        public int Count
        {
            get { return mHash.Count; }
        }

        public bool IsReadOnly
        {
            get { return ((ICollection<T>)mHash).IsReadOnly; }
        }

        public bool Add(T item)
        {
            if (mHash.Add(item))
            {
                mListDirty = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Both collections are emptied together, so they already match and the flag can be
        /// cleared.
        /// </summary>
        public void Clear()
        {
            mList.Clear();
            mHash.Clear();
            mListDirty = false;
        }

        public bool Contains(T item)
        {
            return mHash.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            mHash.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// ExceptWith, IntersectWith and UnionWith compare Count before and after. A call that
        /// changes nothing leaves the list clean.
        /// </summary>
        public void ExceptWith(IEnumerable<T> other)
        {
            int before = Count;
            mHash.ExceptWith(other);

            if (Count != before)
                mListDirty = true;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return mHash.GetEnumerator();
        }

        public void IntersectWith(IEnumerable<T> other)
        {
            int before = Count;
            mHash.IntersectWith(other);

            if (Count != before)
                mListDirty = true;
        }

        public bool IsProperSubsetOf(IEnumerable<T> other)
        {
            return mHash.IsProperSubsetOf(other);
        }

        public bool IsProperSupersetOf(IEnumerable<T> other)
        {
            return mHash.IsProperSupersetOf(other);
        }

        public bool IsSubsetOf(IEnumerable<T> other)
        {
            return mHash.IsSubsetOf(other);
        }

        public bool IsSupersetOf(IEnumerable<T> other)
        {
            return mHash.IsSupersetOf(other);
        }

        public bool Overlaps(IEnumerable<T> other)
        {
            return mHash.Overlaps(other);
        }

        public bool Remove(T item)
        {
            if (mHash.Remove(item))
            {
                mListDirty = true;
                return true;
            }

            return false;
        }

        public bool SetEquals(IEnumerable<T> other)
        {
            return mHash.SetEquals(other);
        }

        /// <summary>
        /// Marks dirty whenever other has any element, even if the set ends up the same. Any()
        /// enumerates other once before the set operation enumerates it again.
        /// </summary>
        public void SymmetricExceptWith(IEnumerable<T> other)
        {
            if (other.Any())
            {
                mListDirty = true;
                mHash.SymmetricExceptWith(other);
            }
        }

        public void UnionWith(IEnumerable<T> other)
        {
            int before = Count;
            mHash.UnionWith(other);

            if (Count != before)
                mListDirty = true;
        }

        /// <summary>
        /// The explicit interface Add forwards to Add, so additions through ICollection also mark
        /// the list dirty.
        /// </summary>
        void ICollection<T>.Add(T item)
        {
            Add(item);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return mHash.GetEnumerator();
        }

        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
            if (mListDirty)
            {
                mList.Clear();
                foreach (T t in mHash)
                {
                    mList.Add(t);
                }
                mListDirty = false;
            }
        }

        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            mHash.Clear();
            foreach (T t in mList)
            {
                // Null entries read from the list are skipped, and duplicate entries collapse into
                // one set element.
                if (t != null)
                {
                    mHash.Add(t);
                }
            }

            // Outside the editor the list is emptied after loading. The dirty flag set below then
            // makes the next OnBeforeSerialize rebuild it from mHash.
            if (!UnityEngine.Application.isEditor)
                mList.Clear();

            mListDirty = !UnityEngine.Application.isEditor;
        }
    }
}
