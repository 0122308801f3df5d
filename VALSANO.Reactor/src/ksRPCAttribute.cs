/*
 * Marks a method as a remote-call handler for a numeric id and may be applied several times to one
 * method; the public constructor always asks for main-thread execution, while subclasses can
 * choose otherwise through the protected constructor.
 */
using System;

namespace VALSANO.Reactor
{
   [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
   public class ksRPCAttribute : Attribute
   {
      private bool m_executeOnMainThread = true;
      private uint m_id;

      #region Public Properties
      internal bool ExecuteOnMainThread { get { return m_executeOnMainThread; } }
      internal uint Id { get { return m_id; } }
      #endregion

      public ksRPCAttribute(uint id)
      {
         m_id = id;
      }

      protected ksRPCAttribute(uint id, bool executeOnMainThread)
      {
         m_id = id;
         m_executeOnMainThread = executeOnMainThread;
      }
   }
}
