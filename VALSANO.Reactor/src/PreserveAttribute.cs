/*
 * Declares an empty internal attribute that carries no data and serves only as a marker.
 */
using System;

namespace VALSANO.Reactor
{
	internal class PreserveAttribute : Attribute
	{
		public PreserveAttribute()
		{
		}
	}
}
