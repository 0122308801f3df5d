/*
 * A pool of reusable objects of one type. Fetch takes a pooled object or makes a new one; Return
 * keeps an object for reuse until the pool holds Limit objects. The Atomic forms lock the pool so
 * that several threads can share it.
 */
using System;
using System.Collections.Generic;

namespace VALSANO.Reactor
{
	public class ksObjectPool<T> where T : class
	{
		public static readonly ksObjectPool<T> Instance = new ksObjectPool<T>();

		private readonly Stack<T> m_objects = new Stack<T>();
		private int m_overrideLimit = -1;

		/// <summary>The limit for this pool; a negative value uses ksObjectPool.DefaultLimit.</summary>
		public int OverrideLimit
		{
			get { return m_overrideLimit; }
			set { m_overrideLimit = value; }
		}

		public int Limit
		{
			get { return m_overrideLimit >= 0 ? m_overrideLimit : ksObjectPool.DefaultLimit; }
		}

		public bool IsFull
		{
			get { return m_objects.Count >= Limit; }
		}

		public T Fetch()
		{
			return m_objects.Count > 0 ? m_objects.Pop() : (T)Activator.CreateInstance(typeof(T), true);
		}

		public void Return(T obj)
		{
			if (obj != null && !IsFull)
			{
				m_objects.Push(obj);
			}
		}

		public T AtomicFetch()
		{
			lock (m_objects)
			{
				return Fetch();
			}
		}

		public void AtomicReturn(T obj)
		{
			lock (m_objects)
			{
				Return(obj);
			}
		}
	}
}
