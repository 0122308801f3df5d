/*
 * Marker attributes read by the editor tools: ksEditable shows a member in the inspector, and
 * ksUnityTag marks a member that holds a Unity tag, and ksNoUnityProxy keeps the editor from generating a Unity proxy component for a class.
 */
using System;

namespace VALSANO.Reactor
{
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
  public class ksEditableAttribute : Attribute
  {
    public ksEditableAttribute() { }
  }

  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
  public class ksUnityTagAttribute : Attribute
  {
    public ksUnityTagAttribute() { }
  }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
  public class ksNoUnityProxyAttribute : Attribute
  {
    public ksNoUnityProxyAttribute() { }
  }
}
