/*
 * Declares a callback type receiving a property's old and new values.
 */
using UnityEngine;

namespace VALSANO.Reactor.Client
{
    public class ksDelegates
    {
        public delegate void PropertyChangeHandler(ksMultiType oldValue, ksMultiType newValue);
    }
}
