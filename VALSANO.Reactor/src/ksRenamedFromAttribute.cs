/*
 * Attaches one earlier name to a field or property; the constructor stores the name and OldName
 * returns it unchanged.
 */
using System;

namespace VALSANO.Reactor
{
   [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
   public class ksRenamedFromAttribute : Attribute
   {
      private string m_oldName;

      #region Public Properties

      public string OldName { get { return m_oldName; } }

      #endregion

      public ksRenamedFromAttribute(string oldName)
      {
         m_oldName = oldName;
      }
   }
}
