/*
 * Handler lists keyed by an id (RPC and property ids) or by an order. `map[id] += handler` adds
 * the handler to the list for that id and `map[id] -= handler` removes it.
 */
using System;
using System.Collections.Generic;

namespace VALSANO.Reactor
{
	public class ksEvent<T> where T : Delegate
	{
		private readonly ksLinkedList<T> m_handlers = new ksLinkedList<T>();
		public ksLinkedList<T> Handlers { get { return m_handlers; } }

		public static ksEvent<T> operator +(ksEvent<T> e, T handler)
		{
			e.m_handlers.Add(handler);
			return e;
		}

		public static ksEvent<T> operator -(ksEvent<T> e, T handler)
		{
			e.m_handlers.Remove(handler);
			return e;
		}
	}

	public class ksEventMap<T> where T : Delegate
	{
		private readonly Dictionary<uint, ksEvent<T>> m_events = new Dictionary<uint, ksEvent<T>>();

		public ksEvent<T> this[uint id]
		{
			get
			{
				ksEvent<T> e;
				if (!m_events.TryGetValue(id, out e))
				{
					e = new ksEvent<T>();
					m_events[id] = e;
				}
				return e;
			}
			set { m_events[id] = value; }
		}

		/// <summary>The handlers registered for id; an empty list when there are none.</summary>
		public ksLinkedList<T> GetHandlers(uint id)
		{
			ksEvent<T> e;
			return m_events.TryGetValue(id, out e) ? e.Handlers : new ksLinkedList<T>();
		}

		public void Clear()
		{
			m_events.Clear();
		}
	}

	/// <summary>
	/// Handlers grouped by an order number; OrderedEvents lists the groups from the lowest order
	/// up, and is null until a handler is added.
	/// </summary>
	public class ksOrderedEvents<T> where T : Delegate
	{
		public SortedList<int, ksEvent<T>> OrderedEvents { get; private set; }

		public ksEvent<T> this[int order]
		{
			get
			{
				if (OrderedEvents == null)
					OrderedEvents = new SortedList<int, ksEvent<T>>();
				ksEvent<T> e;
				if (!OrderedEvents.TryGetValue(order, out e))
				{
					e = new ksEvent<T>();
					OrderedEvents[order] = e;
				}
				return e;
			}
			set { this[order].Handlers.Clear(); OrderedEvents[order] = value; }
		}
	}
}
