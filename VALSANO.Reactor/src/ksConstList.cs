/*
 * Read-only views over the collections that rooms, entities and JSON values own. Each view holds
 * the live collection, so it sees later changes without copying, but offers no way to change it.
 */
using System.Collections;
using System.Collections.Generic;

namespace VALSANO.Reactor
{
	public class ksConstList<T> : IReadOnlyList<T>
	{
		private readonly IList<T> m_list;

		public ksConstList(IList<T> list) { m_list = list; }

		public int Count { get { return m_list.Count; } }
		public T this[int index] { get { return m_list[index]; } }
		public bool Contains(T value) { return m_list.Contains(value); }
		public IEnumerator<T> GetEnumerator() { return m_list.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

	public class ksConstMap<K, V> : IReadOnlyDictionary<K, V>
	{
		private readonly IDictionary<K, V> m_map;

		public ksConstMap(IDictionary<K, V> map) { m_map = map; }

		public int Count { get { return m_map.Count; } }
		public V this[K key] { get { return m_map[key]; } }
		public IEnumerable<K> Keys { get { return m_map.Keys; } }
		public IEnumerable<V> Values { get { return m_map.Values; } }
		public bool ContainsKey(K key) { return m_map.ContainsKey(key); }
		public bool TryGetValue(K key, out V value) { return m_map.TryGetValue(key, out value); }
		public IEnumerator<KeyValuePair<K, V>> GetEnumerator() { return m_map.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

	/// <summary>
	/// Joins several lists into one read-only sequence, in the order they were given: a room's
	/// permanent entities followed by its dynamic ones.
	/// </summary>
	public class ksMultiList<T> : IReadOnlyList<T>
	{
		private readonly IList<T>[] m_lists;

		public ksMultiList(params IList<T>[] lists) { m_lists = lists; }

		public int Count
		{
			get
			{
				int count = 0;
				foreach (IList<T> list in m_lists)
					count += list.Count;
				return count;
			}
		}

		public T this[int index]
		{
			get
			{
				foreach (IList<T> list in m_lists)
				{
					if (index < list.Count)
						return list[index];
					index -= list.Count;
				}
				throw new System.ArgumentOutOfRangeException("index");
			}
		}

		public IEnumerator<T> GetEnumerator()
		{
			foreach (IList<T> list in m_lists)
				foreach (T value in list)
					yield return value;
		}
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}
}
