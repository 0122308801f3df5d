/*
 * Sends caught exceptions to the OnException subscribers, or to ksLog when there are none or a
 * subscriber throws, and can rethrow them. Before rethrowing, it puts a marker key in the
 * exception's Data dictionary. A nested Handle call that sees that key passes the exception on
 * without handing it to subscribers or logging it a second time.
 */
using System;

namespace VALSANO.Reactor
{
    /// <summary>
    /// This can be used to catch exceptions thrown in Reactor so that
    /// they can be displayed to a user or can be submitted to a logging 
    /// service for debugging purposes.
    /// </summary>
    public static class ksExceptionHandler
    {
        /// <summary>
        /// Handler signature to be registered for ksExceptionHandler.OnException event.
        /// </summary>
        /// <param name="message">The custom message provided by Reactor.</param>
        /// <param name="ex">The exception.</param>
        public delegate void ExceptionHandler(string message, Exception ex);

        /// <summary>
        /// When Reactor catches an exception we turn off exception catching so
        /// that the exception does not cause the MainLoop to fail.
        /// Set RethrowExceptions to true in order to re-enable that behavior.
        /// This can be helpful in a debug setting for example
        /// </summary>
        public static bool RethrowExceptions;

        /// <summary>
        /// This event is fired whenever an exception is caught by Reactor.  It can be fired on the detecting 
        /// thread or from the main loop depending on the circumstance.  
        /// </summary>
        public static event ExceptionHandler OnException;

        /// <summary>
        /// Handle an exception.  If there is no OnException delegate, the exception is logged
        /// (with ksLog.Fatal if RethrowExceptions is true, otherwise with ksLog.Error).
        /// If RethrowExceptions is true, the exception is rethrown.
        /// </summary>
        /// <param name="message">The informational message to emit.</param>
        /// <param name="ex">The exception that was thrown.</param>
        public static void Handle(string message, Exception ex)
        {
            // An exception that already carries the marker skips all reporting and goes straight
            // to the rethrow check at the end.
            if (!ex.Data.Contains("FenleDor"))
            {
                bool logException = true;

                if (OnException != null)
                {
                    try
                    {
                        OnException(message, ex);
                        // Cleared only when every subscriber returned normally; if one throws, the
                        // original exception is still logged below.
                        logException = false;
                    }
                    catch (Exception hex)
                    {
                        // A throwing subscriber is logged on its own, so its failure cannot hide
                        // the exception that was being reported.
                        ksLog.Error("Exception caught in exception handler.", hex);
                    }
                }

                if (RethrowExceptions)
                {
                    if (logException)
                    {
                        ksLog.Fatal(message, ex);
                    }
                    // Marks the exception before it is rethrown, so an outer catch that calls
                    // Handle again with the same object does not report it twice. The key was
                    // checked as absent above, so Add cannot hit a duplicate key.
                    ex.Data.Add("FenleDor", null);
                }
                else if (logException)
                {
                    ksLog.Error(message, ex);
                }
            }

            // Runs for marked and unmarked exceptions alike, reading RethrowExceptions again after
            // the subscribers have run.
            if (RethrowExceptions)
                throw ex;
        }
    }
}
