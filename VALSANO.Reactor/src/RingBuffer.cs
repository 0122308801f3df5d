using System;

namespace VALSANO.Reactor
{
	/// <summary>
	/// Container class that handles cycling through values tied to a static array.
	/// 
	/// Note to developers:  This function doesn't work for negative values (underrun).
	/// </summary>
	internal class RingBuffer<T>
	{
		private T[] m_array;
		private int m_index;
		private int m_count;

		public RingBuffer(int size)
		{
			m_array = new T[size];
		}

		public int Count { get { return m_count; } }
		public int Size { get { return m_array.Length; } }

		public T this[int index]
		{
			get
			{
				if (index >= m_count || index < 0)
				{
					throw new ArgumentOutOfRangeException("index", "Index " + index + " out of range. Count: " + m_count);
				}

				index = m_index - 1 - index;
				while (index < 0) { index += m_array.Length; }

				return m_array[index];
			}
		}

		/// <summary>
		/// Adds a new value to the set.
		/// </summary>
		/// <param name="value">The value to add.</param>
		/// <returns>Returns the overwritten value, otherwise default(T) if no value was overwritten.</returns>
		public T Add(T value)
		{
			return Add(value, default(T));
		}

		/// <summary>
		/// Adds a new value to the set.
		/// </summary>
		/// <param name="value">The value to add.</param>
		/// <param name="defaultReturn">Value returned when no value is overwritten.</param>
		/// <returns>Returns the overwritten value, otherwise defaultReturn if no value was overwritten.</returns>
		public T Add(T value, T defaultReturn)
		{
			T returnValue;

			if (m_count >= m_array.Length)
			{
				returnValue = m_array[m_index];
			}
			else
			{
				returnValue = defaultReturn;
				++m_count;
			}

			m_array[m_index] = value;
			++m_index;
			if (m_index >= m_array.Length) { m_index = 0; }

			return returnValue;
		}

		public void Clear()
		{
			m_count = 0;
		}
	}
}
