/*
 * Marker attribute for classes that hold shared data types. It may appear once per class and
 * carries no values.
 */
using System;

namespace VALSANO.Reactor
{
	/// <summary>
	/// Class attribute to mark a class as containing shared data types.
	/// Static classes only.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class ksSharedDataAttribute : Attribute
	{
		public ksSharedDataAttribute() { }
	}
}
