/*
 * Wraps a Queue with a monitor lock on the queue object and keeps a count field beside it, so
 * Count and the empty checks in Clear and ToArray read that field without locking. Dequeue and
 * Peek return default on an empty queue instead of throwing, so a stored default value looks the
 * same as emptiness; TryDequeue reports the empty case explicitly.
 */
using System.Collections.Generic;

namespace VALSANO.Reactor
{
public class ksAtomicQueue<T>
{
    public int Count
    {
        get { return m_count; }
    }
    
    public void Enqueue(T value)
    {
		lock (m_queue)
		{
			m_queue.Enqueue(value);
			++m_count;
		}
    }

    public T Dequeue()
    {
		lock (m_queue)
		{
			if (m_count == 0)
				return default(T);
                
			T value = m_queue.Dequeue();
			--m_count;
			return value;
		}
    }

    public bool TryDequeue(out T outValue)
    {
		lock (m_queue)
		{
			if (m_count == 0)
            {
				outValue = default(T);
				return false;
			}
            
			outValue = m_queue.Dequeue();
			--m_count;
		}

        return true;
    }
    
    public T Peek()
    {
		lock (m_queue)
		{
			if (m_count == 0)
				return default(T);

			return m_queue.Peek();
		}
    }

    public void Clear()
    {
        if (m_count == 0)
            return;
            
		lock (m_queue)
		{
			m_queue.Clear();
			m_count = 0;
		}
    }
    
    /// <summary>
    /// An empty queue gives a new zero-length array; otherwise a copy in dequeue order.
    /// </summary>
    public T[] ToArray()
    {
        if (m_count == 0)
            return new T[0];

        lock (m_queue)
        {
            return m_queue.ToArray();
        }
    }

    Queue<T> m_queue = new Queue<T>();
    int m_count = 0;
}

}//end namespace
