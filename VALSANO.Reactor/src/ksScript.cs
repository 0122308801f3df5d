/*
 * Base class for scripts that attach to a parent object; it is typed by the concrete script class
 * so that lists and clones return that class. A ksScriptList sets the parent through the
 * explicitly implemented IInternals.Parent, sets the list and the attached flag, and calls
 * Attached, Initialize and Detached, which subclasses override. Clone copies only members tagged
 * for cloning.
 */
using System;

namespace VALSANO.Reactor
{
   public abstract class ksScript<Parent, Script> : ksScript<Parent, Script>.IInternals where Parent : class where Script : ksScript<Parent, Script>
   {
      #region Public Properties
      /// <summary>
      /// GetType is called once and the result cached for later reads.
      /// </summary>
      public Type InstanceType { get { if (m_type == null) m_type = GetType();  return m_type; } }
      public bool IsAttached { get { return m_attached; } internal set { m_attached = value; } }
      public ksScriptList<Parent, Script> Scripts { get { return m_scriptList; } internal set { m_scriptList = value; } }

      public ksBaseAssetLoader Assets { get { return ksScriptAsset.Assets; } }
      #endregion

      private Parent m_parent;
      private Type m_type;
      private bool m_attached;
      private ksScriptList<Parent, Script> m_scriptList;

      public interface IInternals
      {
         Parent Parent { get; set; }
      }

      public virtual void Attached()
      {
      }

      public virtual void Initialize()
      {
      }

      public virtual void Detached()
      {
      }

      public virtual Script Clone()
      {
         return ksReflectionUtils.Clone(this) as Script;
      }

      // Explicit property
      Parent IInternals.Parent { get { return m_parent; } set { m_parent = value; } }
   }
}
