/*
 * Wraps a single value behind a reader-writer lock, so concurrent reads share the lock and a write
 * excludes all other access. Each get or set is locked on its own. A read followed by a write is
 * two separate steps, and another thread can write between them.
 */
using System.Threading;

namespace VALSANO.Reactor
{
public class ksAtomic<T>
{
    public T Value
    {
        get
        {
            m_lock.EnterReadLock();
            try
            {
                return m_value;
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
                m_value = value;
            }
            finally
            {
                m_lock.ExitWriteLock();
            }
        }
    }

    //======================================================================================

    public ksAtomic()
    {
        m_value = default(T);
    }

    public ksAtomic(T value)
    {
        m_value = value;
    }

    T m_value;
    ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim();
}

}//end namespace
