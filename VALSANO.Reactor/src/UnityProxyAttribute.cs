using System;

namespace VALSANO.Reactor
{
	/// <summary>
	/// Decorates a class for which methods must be generated to mark this as a subclass.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	internal class UnityProxyAttribute : Attribute
	{
		private string m_name;
		public string Name
		{
			get { return m_name; }
		}

		public bool CanInherit
		{
			get { return m_canInherit; }
		}
		private bool m_canInherit = true;

		public UnityProxyAttribute(string name, bool canInherit = false)
		{
			m_name = name;
			m_canInherit = canInherit;
		}
	}
}
