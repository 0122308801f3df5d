/*
 * Wraps a HashSet with a reader-writer lock and keeps a separate count field updated alongside it,
 * so Count reads that field without taking the lock. Add and Remove report whether the set
 * changed. ForEach visits elements under the read lock; when the callback returns false it stops
 * early and returns false.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace VALSANO.Reactor
{

public class ksAtomicHashSet<T>
{
    public int Count
    {
        get { return m_count; }
    }

    /// <summary>
    /// The count rises only when the element was not already present.
    /// </summary>
    public bool Add(T value)
    {
        m_lock.EnterWriteLock();

        try
        {
            if (m_hashSet.Add(value))
            {
                ++m_count;
                return true;
            }

            return false;
        }
        finally
        {
            m_lock.ExitWriteLock();
        }
    }

    public bool Remove(T value)
    {
        m_lock.EnterWriteLock();

        try
        {
            if (m_hashSet.Remove(value))
            {
                --m_count;
                return true;
            }
            
            return false;
        }
        finally
        {
            m_lock.ExitWriteLock();
        }
    }

    public bool Contains(T value)
    {
        m_lock.EnterReadLock();

        try
        {
            return m_hashSet.Contains(value);
        }
        finally
        {
            m_lock.ExitReadLock();
        }
    }

    /// <summary>
    /// An empty set returns without taking the lock.
    /// </summary>
    public void Clear()
    {
        if (m_count == 0)
            return;
        
        m_lock.EnterWriteLock();

        try
        {
            m_count = 0;
            m_hashSet.Clear();
        }
        finally
        {
            m_lock.ExitWriteLock();
        }
    }

    public delegate bool ForEachCallback(T element);
    /// <summary>
    /// An empty set returns true, the same as a full pass.
    /// </summary>
    public bool ForEach(ForEachCallback callback)
    {
        m_lock.EnterReadLock();

        try
        {
            if (m_hashSet.Count == 0)
                return true;

            foreach (T each in m_hashSet)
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

    HashSet<T> m_hashSet = new HashSet<T>();
    int m_count = 0;
    ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim();
}

}//end namespace
