/*
 * Marker attribute that can be placed once on a field or a property and carries no data of its
 * own.
 */
using System;

namespace VALSANO.Reactor
{
  /// <summary>
  /// Attribute that indicates that this member should be cloned when this object is.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
  public class ksCloneableAttribute : Attribute
  {
    public ksCloneableAttribute() { }
  }
}
