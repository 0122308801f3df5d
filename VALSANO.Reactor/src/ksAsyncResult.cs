/*
 * Tracks one asynchronous operation, which is created pending with an id from a counter shared by
 * all instances. Complete records the error text and the synchronous flag, marks the operation
 * done, calls the completion handler and then signals the wait handle. Assigning OnComplete after
 * completion invokes the new handler at once, so a late subscriber still receives the result.
 */
using System;
using System.Threading;

namespace VALSANO.Reactor
{

public partial class ksAsyncResult : IAsyncResult
{
    internal uint Id { get { return m_id; } }
    public object AsyncState { get { return m_asyncState; } set { m_asyncState = value; } }
    public WaitHandle AsyncWaitHandle { get { return m_waitHandle; } }
    public bool CompletedSynchronously { get { return m_completedSynchronously; } }
    public bool IsCompleted { get { return m_isCompleted; } }
    public string Error { get { return m_error; } }

    public ksAsyncResultHandler OnComplete
    {
        get 
        { 
            return m_onComplete;
        }

        set
        {
            m_onComplete = value;

            if (m_isCompleted && value != null)
                value(this);            
        }
    }

    //======================================================================================

    internal ksAsyncResult()
        : this(null, null)
    {}

    internal ksAsyncResult(ksAsyncResultHandler onComplete, object asyncState)
    {
        // Ids start at 1 and increase by one per instance.
        m_id          = ++NextId;
        // Starts unsignalled; as a manual-reset event it stays set once Complete sets it, so later
        // waiters return immediately.
        m_waitHandle  = new ManualResetEvent(false);
        m_onComplete  = onComplete;
        m_asyncState  = asyncState;
    }

    /// <summary>
    /// Order matters. State is set before the handler runs, so the handler sees IsCompleted and
    /// Error. The wait handle is set last, so waiters wake only after the handler returns.
    /// </summary>
    internal virtual void Complete(string error = null, bool completedSynchronously = false)
    {
        m_error = error;
        m_completedSynchronously = completedSynchronously;
        m_isCompleted = true;

        if (m_onComplete != null)
            m_onComplete(this);

        m_waitHandle.Set();
    }

    static uint NextId = 0;
    uint               m_id;
    object             m_asyncState;

    protected ManualResetEvent   m_waitHandle;
    protected bool               m_completedSynchronously;
    protected bool               m_isCompleted;
    protected string             m_error;
    ksAsyncResultHandler m_onComplete;
}

}//end namespace
