/*
 * Adds a typed result and a handler that receives the typed object. That handler is stored in its
 * own field, and null is passed for the base handler. The override of Complete routes through the
 * typed Complete, so completing with only an error stores a null result.
 */
namespace VALSANO.Reactor
{
public partial class ksAsyncResult<T> : ksAsyncResult where T : class
{
    /// <summary>
    /// Hides the base OnComplete; like it, assigning a handler after completion calls it
    /// immediately.
    /// </summary>
    public ksAsyncResultHandler<T> OnComplete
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
    
    public T Result { get { return m_result; } }

    //======================================================================================

    internal ksAsyncResult()
        : this(null, null)
    {}

    internal ksAsyncResult(ksAsyncResultHandler<T> onComplete, object asyncState)
        : base(null, asyncState)
    {
        m_onComplete = onComplete;
    }

    internal override void Complete(string error = null, bool completedSynchronously = false)
    {
        Complete(default(T), error, completedSynchronously);
    }

    /// <summary>
    /// Follows the base completion order: result and status first, then the handler, then the wait
    /// handle, so both handlers and waiters see Result already set.
    /// </summary>
    internal void Complete(T result, string error = null, bool completedSynchronously = false)
    {
        m_result = result;
        m_error  = error;
        m_completedSynchronously = completedSynchronously;
        m_isCompleted = true;

        if (m_onComplete != null)
            m_onComplete(this);

        m_waitHandle.Set();
    }

private
    ksAsyncResultHandler<T> m_onComplete;
    T                       m_result;
}

}//end namespace
