/*
 * Wraps a Dictionary with a reader-writer lock. Lookups, ContainsKey, ForEach and the Keys and
 * Values snapshots take the read lock, and calls that change the dictionary take the write lock.
 * TryAdd, GetOrAddValue, the conditional Remove, TryRemove and ForEachThenClear each do their
 * check and change under one write lock, so no other call on this dictionary runs between them.
 * Keys and Values return copied arrays that callers may iterate after the lock is released.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

namespace VALSANO.Reactor
{

public class ksAtomicDictionary<Key, Value>
{
    /// <summary>
    /// Produces the value GetOrAddValue stores when the key is absent.
    /// </summary>
    public delegate Value Factory();

    /// <summary>
    /// The getter throws for a missing key, as Dictionary does; the setter adds or overwrites.
    /// </summary>
    public Value this[Key k]
    {
        get
        {
            m_lock.EnterReadLock();
            try
            {
                return m_dict[k];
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
                m_dict[k] = value;
            }
            finally
            {
                m_lock.ExitWriteLock();
            }
        }
    }

    /// <summary>
    /// Returns defaultValue for a missing key instead of throwing.
    /// </summary>
    public Value Get(Key k, Value defaultValue = default(Value))
    {
        m_lock.EnterReadLock();
        try
        {
            if (m_dict.ContainsKey(k))
                return m_dict[k];
            
            return defaultValue;
        }
        finally
        {
            m_lock.ExitReadLock();
        }
    }

    /// <summary>
    /// When the key is missing, outValue is set to default after the lock is released.
    /// </summary>
    public bool TryGetValue(Key k, out Value outValue)
    {
        m_lock.EnterReadLock();
        try
        {
            if (m_dict.ContainsKey(k))
            {
                outValue = m_dict[k];
                return true;
            }
        }
        finally
        {
            m_lock.ExitReadLock();
        }

        outValue = default(Value);
        return false;
    }

    /// <summary>
    /// Never overwrites: if the key is present it returns false and leaves the existing value.
    /// </summary>
    public bool TryAdd(Key k, Value value)
    {
        m_lock.EnterWriteLock();
        try
        {
            if (!m_dict.ContainsKey(k))
            {
                m_dict[k] = value;
                return true;
            }
        }
        finally
        {
            m_lock.ExitWriteLock();
        }

        return false;
    }

    /// <summary>
    /// Returns true if the key already existed and false when the factory created the value. The
    /// factory runs while the write lock is held, so it must not call back into this dictionary;
    /// ReaderWriterLockSlim throws on such recursive entry.
    /// </summary>
    public bool GetOrAddValue(Key key, Factory factory, out Value value)
    {
        m_lock.EnterWriteLock();
        try
        {
            if (!m_dict.TryGetValue(key, out value))
            {
                value = factory();
                m_dict[key] = value;
                return false;
            }
            
            return true;
        }
        finally
        {
            m_lock.ExitWriteLock();
        }
    }

    public void Clear()
    {
		m_lock.EnterWriteLock();
		try
		{
			m_dict.Clear();
		}
		finally
		{
			m_lock.ExitWriteLock();
		}
    }

    public bool Remove(Key k)
    {
		m_lock.EnterWriteLock();
		try
		{
			return m_dict.Remove(k);
		}
		finally
		{
			m_lock.ExitWriteLock();
		}
    }

    /// <summary>
    /// Removes only when the stored value equals v under the default equality comparer, so a key
    /// whose value was replaced meanwhile is left alone.
    /// </summary>
    public bool Remove(Key k, Value v)
    {
		m_lock.EnterWriteLock();
		try
		{
			if (!m_dict.ContainsKey(k) || !EqualityComparer<Value>.Default.Equals(m_dict[k], v))
				return false;

			return m_dict.Remove(k);
		}
		finally
		{
			m_lock.ExitWriteLock();
		}
    }

    /// <summary>
    /// Returns the removed value in outValue; a missing key yields default and false.
    /// </summary>
    public bool TryRemove(Key k, out Value outValue)
    {
        m_lock.EnterWriteLock();
        try
        {
            if (m_dict.ContainsKey(k))
            {
                outValue = m_dict[k];
                return m_dict.Remove(k);
            }
        }
        finally
        {
            m_lock.ExitWriteLock();
        }

        outValue = default(Value);
        return false;
    }

    public bool ContainsKey(Key k)
    {
        m_lock.EnterReadLock();
        try
        {
            return m_dict.ContainsKey(k);
        }
        finally
        {
            m_lock.ExitReadLock();
        }
    }

    public delegate bool ForEachCallback(KeyValuePair<Key,Value> pair);
    /// <summary>
    /// Runs callback for each pair under the read lock, ignoring its bool result here. The callback
    /// must not call members that change the dictionary.
    /// </summary>
    public void ForEach(ForEachCallback callback)
    {
        m_lock.EnterReadLock();
        try
        {
            foreach (var pair in m_dict)
                callback(pair);
        }
        finally
        {
            m_lock.ExitReadLock();
        }
    }

    public Key[] Keys
    {
        get
        {
            try
            {
                m_lock.EnterReadLock();
                return m_dict.Keys.ToArray();
            }
            finally
            {
                m_lock.ExitReadLock();
            }
        }
    }

	public Value[] Values
	{
		get
		{
			try
			{
				m_lock.EnterReadLock();
				return m_dict.Values.ToArray();
			}
			finally
			{
				m_lock.ExitReadLock();
			}
		}
	}

	/// <summary>
	/// Iterates over a copied array of pairs so entries can be removed during the loop. Only pairs
	/// whose callback returns true are removed; the others stay.
	/// </summary>
	public void ForEachThenClear(ForEachCallback callback)
	{
		m_lock.EnterWriteLock();
		try
		{
			KeyValuePair<Key, Value>[] pairs = m_dict.ToArray();
			foreach (var pair in pairs)
			{
				if (callback(pair))
					m_dict.Remove(pair.Key);
			}
		}
		finally
		{
			m_lock.ExitWriteLock();
		}
	}

	Dictionary<Key, Value> m_dict = new Dictionary<Key, Value>();
    ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim();
}

}//end namespace
