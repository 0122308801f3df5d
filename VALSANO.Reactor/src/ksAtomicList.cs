/*
 * Wraps a List with a reader-writer lock and a count field read without locking, and adds live
 * iterators that keep their place across removals. Each Iterator holds a current Index, and the
 * list keeps weak references to outstanding iterators. RemoveAt, Remove, RemoveRange and Clear
 * shift those indexes so the next step neither skips nor repeats an element. An iterator leaves
 * tracking when it runs off the end, or when it has been garbage-collected and a scan finds its
 * reference empty.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;

namespace VALSANO.Reactor
{

public class ksAtomicList<T>
{
	public int Count
	{
		get { return m_count; }
	}

	/// <summary>
	/// The indexer throws for an out-of-range index, as List does; Get and Set below return a
	/// default or false instead.
	/// </summary>
	public T this[int index]
	{
		get
		{
			m_lock.EnterReadLock();
			try
			{
				return m_list[index];
			}
			finally
			{
				m_lock.ExitReadLock();
			}
		}

		set
		{
			m_lock.EnterWriteLock();
			try
			{
				m_list[index] = value;
			}
			finally
			{
				m_lock.ExitWriteLock();
			}
		}
	}

	/// <summary>
	/// defaultValue is returned for a negative or too-large index.
	/// </summary>
	public T Get(int index, T defaultValue = default(T))
	{
		m_lock.EnterReadLock();
		try
		{
			if (index < 0 || index >= m_list.Count)
				return defaultValue;

			return m_list[index];
		}
		finally
		{
			m_lock.ExitReadLock();
		}
	}

	public bool Set(int index, T value)
	{
		m_lock.EnterWriteLock();
		try
		{
			if (index < 0 || index >= m_list.Count)
				return false;
			
			m_list[index] = value;
			return true;
		}
		finally
		{
			m_lock.ExitWriteLock();
		}
	}

	public void Add(T value)
	{
		m_lock.EnterWriteLock();
		try
		{
			m_list.Add(value);
			++m_count;
		}
		finally
		{
			m_lock.ExitWriteLock();
		}
	}

	/// <summary>
	/// Removes the first element equal to value and adjusts iterators as RemoveAt does.
	/// </summary>
	public bool Remove(T value)
	{
		m_lock.EnterWriteLock();
		try
		{
			int index = m_list.IndexOf(value);
            if (index < 0)
                return false;

            RemoveIndex(index);
			return true;
		}
		finally
		{
			m_lock.ExitWriteLock();
		}
	}

	public void RemoveAt(int index)
	{
		m_lock.EnterWriteLock();
		try
		{
            RemoveIndex(index);
		}
		finally
		{
			m_lock.ExitWriteLock();
		}
	}

	/// <summary>
	/// Clamps the range: a negative index becomes 0, and count is cut to what remains. Iterators
	/// past the range shift back by count, while those inside it move to index-1 so their next step
	/// lands on the first element after the removed block. Example: with 10 elements,
	/// RemoveRange(2, 3) moves an iterator at 6 to 3 and one at 3 to 1.
	/// </summary>
	public void RemoveRange(int index, int count)
	{
        if (count <= 0)
            return;

        index = Math.Max(index, 0);
        
		m_lock.EnterWriteLock();
		try
		{
            if (index >= m_count)
                return;
            count = Math.Min(count, m_count - index);

            m_list.RemoveRange(index, count);
            m_count -= count;

            lock (m_iterators)
            {
                for (int i = 0; i < m_iterators.Count; ++i)
                {
                    var iter = m_iterators[i].Target as Iterator;
                    if (iter == null)
                    {
                        // A dead weak reference is removed, and i is stepped back so the next
                        // entry is not skipped.
                        m_iterators.RemoveAt(i--);
                        continue;
                    }
                        
                    if (index + count <= iter.Index)
                        iter.Index -= count;
                    else if (index <= iter.Index)
                        iter.Index = index - 1;
                }
            }
		}
		finally
		{
			m_lock.ExitWriteLock();
		}
	}

	public int RemoveAll(Predicate<T> match)
	{
		m_lock.EnterWriteLock();
		try
		{
            int removed = 0;
            for (int i = 0; i < m_list.Count; ++i)
            {
                if (match(m_list[i]))
                {
                    RemoveIndex(i--);
                    ++removed;
                }
            }
            return removed;
		}
		finally
		{
			m_lock.ExitWriteLock();
		}
	}

	/// <summary>
	/// Resets every live iterator to -1, so its next step starts again from whatever the list then
	/// holds.
	/// </summary>
	public void Clear()
	{
        if (m_count == 0)
            return;

		m_lock.EnterWriteLock();
		try
		{
            m_list.Clear();
            m_count = 0;

            lock (m_iterators)
            {
                for (int i = 0; i < m_iterators.Count; ++i)
                {
                    var iter = m_iterators[i].Target as Iterator;
                    if (iter == null)
                        m_iterators.RemoveAt(i--);
                    else
                        iter.Index = -1;
                }
            }
		}
		finally
		{
			m_lock.ExitWriteLock();
		}
	}

    /// <summary>
    /// The list holds the iterator only through a weak reference, so an abandoned iterator can be
    /// collected.
    /// </summary>
    public Iterator Iterate()
    {
        var iter = new Iterator(this);
        var weakRef = new WeakReference(iter);

        lock (m_iterators)
            m_iterators.Add(weakRef);

        return iter;
    }

    public delegate bool ForEachCallback(T element);
    /// <summary>
    /// The callback runs under the read lock and must not change the list; returning false stops
    /// the walk and makes ForEach return false.
    /// </summary>
    public bool ForEach(ForEachCallback callback)
    {
        if (m_count == 0)
            return true;

        m_lock.EnterReadLock();
        try
        {
            foreach (T each in m_list)
            {
                if (!callback(each))
                    return false;
            }
        }
        finally
        {
            m_lock.ExitReadLock();
        }

        return true;
    }

    public T[] ToArray()
    {
		m_lock.EnterReadLock();
		try
		{
			return m_list.ToArray();
		}
		finally
		{
			m_lock.ExitReadLock();
		}
    }

    /// <summary>
    /// Steps through the owning list by index. Next moves to the following element and copies it
    /// into Value; at the end it returns false and resets Value. Each foreach over the iterator
    /// restarts from the beginning.
    /// </summary>
    public class Iterator : IEnumerable<T>
    {
        public int Index = -1;
        public T Value;

        internal Iterator(ksAtomicList<T> list)
        {
            m_list = list;
        }

        public bool Next()
        {
            return m_list.Next(this);
        }

        public IEnumerator<T> GetEnumerator()
        {
            m_list.Track(this);
            Index = -1;
            while (Next())
                yield return Value;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        ksAtomicList<T> m_list;
    }

    private void Track(Iterator iter)
    {
        lock (m_iterators)
        {
            foreach (var weakRef in m_iterators)
            {
                if (weakRef.Target == iter)
                    return;
            }
            m_iterators.Add(new WeakReference(iter));
        }
    }

/// <summary>
/// Called with the write lock held; an out-of-range index does nothing. Iterators at or after the
/// removed position step back by one, so an iterator on the removed element next visits the element
/// that slid into its place.
/// </summary>
private
    void RemoveIndex(int index)
    {
        if (index < 0 || index >= m_list.Count)
            return;
        
        m_list.RemoveAt(index);
        --m_count;

        lock (m_iterators)
        {
            for (int i = 0; i < m_iterators.Count; ++i)
            {
                var iter = m_iterators[i].Target as Iterator;
                if (iter == null)
                {
                    m_iterators.RemoveAt(i--);
                    continue;
                }
                    
                if (index <= iter.Index)
                    --iter.Index;
            }
        }
    }

    /// <summary>
    /// Advances under the read lock only; iterator bookkeeping uses the separate monitor on
    /// m_iterators. At the end the iterator stops being tracked, so later removals no longer adjust
    /// it.
    /// </summary>
    bool Next(Iterator iter)
    {
        bool isValid = false;
        
        m_lock.EnterReadLock();
        try
        {
            ++iter.Index;
            if (iter.Index < m_list.Count)
            {
                iter.Value = m_list[iter.Index];
                isValid = true;
            }
        }
        finally
        {
            m_lock.ExitReadLock();
        }
        
        if (isValid)
            return true;
                
        iter.Value = default(T);
        
        lock (m_iterators)
        {
            for (int i = 0; i < m_iterators.Count; ++i)
            {
				if (iter == m_iterators[i].Target as Iterator)
                {
                    m_iterators.RemoveAt(i);
                    break;
                }
            }
        }

        return false;
    }

    List<T> m_list = new List<T>();
    /// <summary>
    /// Guarded by its own monitor lock rather than m_lock, because Iterate and the end of Next
    /// change it without holding the write lock.
    /// </summary>
    List<WeakReference> m_iterators = new List<WeakReference>();
    int m_count = 0;
    ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim();
}

}//end namespace
