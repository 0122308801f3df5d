/*
 * RPC method attribute whose id and main-thread flag, true by default, are passed on to
 * ksRPCAttribute.
 */
using System;
using System.Reflection.Emit;

namespace VALSANO.Reactor
{
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
  public class ksClusterRPCAttribute : ksRPCAttribute
  {
    public ksClusterRPCAttribute(uint id, bool executeOnMainThread = true) : base(id, executeOnMainThread)
    {
    }
  }
}
