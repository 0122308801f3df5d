/*
 * Growable byte buffer with a cursor for writing and reading raw bytes and blittable structs,
 * recycled through a static pool. Create takes a pooled instance or makes a new one, and Release
 * clears the instance and returns it to the pool. TryGetSegment hands out views over the live
 * array without copying. While any view is held, every Write and Release throws, and each Segment
 * must call its own Release to lift that lock. Count marks the valid data, and Offset is the
 * cursor shared by reads and writes.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System;

namespace VALSANO.Reactor
{


	public class ksStreamBuffer
	{
		/// <summary>
		/// Requests of at least this many bytes grow in whole multiples of it instead of by
		/// doubling.
		/// </summary>
		private const int GROWTH_THRESHOLD = 1024 * 1024;
		private const int BUFFER_SIZE_LIMIT = 50000;
		private const int POOL_SIZE_LIMIT = 20;


		/// <summary>
		/// The class that represents a section of the the stream buffer. Data from this section
		/// can be read, and the stream buffer will not be released until this segment object's
		/// Release() method is called.
		/// </summary>
		public class Segment
		{
			private ksStreamBuffer m_owner;
			private byte[] m_buffer;
			private int m_offset;
			private int m_count;

			internal Segment(ksStreamBuffer owner, byte[] buffer, int offset, int count)
			{
				m_owner = owner;
				m_buffer = buffer;
				m_offset = offset;
				m_count = count;
			}
			public byte[] Array		{ get { return m_buffer; } }
			public int Count		{ get { return m_count; } }
			public int Offset		{ get { return m_offset; } }

			public void Release()
			{
				// Only removes this segment from the owner's set. Releasing twice is harmless,
				// because HashSet.Remove ignores items it does not hold.
				m_owner.m_segements.Remove(this);
			}
		}

		/// <summary>
		/// A pool of reusable stream buffer objects.
		/// </summary>
		private static Queue<ksStreamBuffer> m_pool = new Queue<ksStreamBuffer>();
		private byte[] m_buffer = new byte[256]; // Default size
		private int m_count = 0; // The size of the data
		private int m_offset = 0; // Read/write position

		/// <summary>
		/// Stops the same instance from being enqueued twice. Create resets it when the instance is
		/// handed out.
		/// </summary>
		private bool m_released = false;

		#region Segment objects:
		/// <summary>
		/// A collection of Segment objects. Used for integrity purposes. Segments will
		/// work for read operations on the stream buffer.
		/// </summary>
		private HashSet<Segment> m_segements = new HashSet<Segment>();

		#endregion
		#region Public:

		/// <summary>
		/// Explicitly create a new stream buffer. This instance may already exist
		/// in the shared pool and will be retrieved from there. 
		/// </summary>
		public static ksStreamBuffer Create()
		{
			ksStreamBuffer result = null;
			lock (m_pool)
			{
				if (m_pool.Count > 0)
				{
					result = m_pool.Dequeue();
				}
				else
				{
					result = new ksStreamBuffer();
				}
				result.m_released = false;
			}

			return result;
		}

		/// <summary>
		/// Everything in the stream. Data beyond valid read/write regions may be present.
		/// Do not hold onto a reference to this. If Data needs to be kept, hold onto
		/// a reference of the stream buffer.
		/// </summary>
		public byte[] Array		{ get { return m_buffer; } }

		/// <summary>
		/// Represents the valid size of the stream. Allocated data past the specified
		/// count is not a valid read/write range.
		/// </summary>
		public int Count		{ get { return m_count; } }

		/// <summary>
		/// Reading stream cursor. If the offset is greater than the count, a read
		/// will provide no data.
		/// </summary>
		public int Offset
		{
			get { return m_offset; }
			set
			{
				// Values past Count are ignored without error. The cursor may be placed at the end,
				// so later writes append.
				if (value <= m_count)
				{
					m_offset = value;
				}
			}
		}

		/// <summary>
		/// A way to reset the entire stream.
		/// </summary>
		/// <param name="zero">Clear all bytes in the buffer.</param>
		public void Clear(bool zero = false)
		{
			m_offset = 0;
			m_count = 0;
			if (zero)
			{
				System.Array.Clear(m_buffer, 0, m_buffer.Length);
			}
		}

		/// <summary>
		/// Change the size of the stream. Data may remain, but adjust accordingly.
		/// If the size is set to 0, the offset must be reset to 0, or at minimum be under
		/// the current count. Buffer space will remain.
		/// </summary>
		public void ResizeBuffer(int size)
		{
			// The array grows only when size exceeds it. Smaller sizes just change Count and keep
			// the array.
			if (size > m_buffer.Length)
			{
				int newCount = 0;
				if (size >= GROWTH_THRESHOLD)
				{
					// For example, size 1,500,000 gives (1 + 1) * 1,048,576 = 2,097,152. An exact
					// multiple such as 1,048,576 still rounds up to 2,097,152.
					newCount = ((size / GROWTH_THRESHOLD) + 1) * GROWTH_THRESHOLD;
				}
				else
				{
					// Doubles from the current length until size fits. For example, length 256 and
					// size 600 go to 512, then 1024.
					newCount = m_buffer.Length * 2;
					while (newCount < size)
					{
						newCount *= 2;
					}
				}

				byte[] newBuffer = new byte[newCount];
				// Only the first Count bytes are copied. Bytes past the old Count start as zero in
				// the new array.
				Buffer.BlockCopy(m_buffer, 0, newBuffer, 0, m_count);

				m_buffer = newBuffer;
			}

			// Count is set even when it shrinks, and Offset is not adjusted.
			m_count = size;
		}

		/// <summary>
		/// Write a single byte at the current offset position.
		/// </summary>
		public void Write(byte value)
		{
			if (m_segements.Count > 0)
			{
				throw new Exception("Cannot write to stream buffer while Segments count is > 0");
			}

			if (m_offset + 1 > m_count)
			{
				ResizeBuffer(m_count + 1);
			}

			m_buffer[m_offset++] = value;
		}

		/// <summary>
		/// Write an array of bytes at the current offset position.
		/// </summary>
		public void Write(byte[] value)
		{
			if (m_segements.Count > 0)
			{
				throw new Exception("Cannot write to stream buffer while Segments count is > 0");
			}

			if (m_offset + value.Length > m_count)
			{
				// A write that runs past Count grows Count to exactly where the write ends. A
				// write inside the valid range overwrites in place and leaves Count unchanged.
				ResizeBuffer(m_offset + value.Length);
			}

			Buffer.BlockCopy(value, 0, m_buffer, m_offset, value.Length);
			m_offset += value.Length;
		}

		/// <summary>
		/// Write POD data at the current offset position.
		/// </summary>
		public void Write<T>(T value) where T : struct
		{
			if (m_segements.Count > 0)
			{
				throw new Exception("Cannot write to stream buffer while Segments count is > 0");
			}

			int size = Marshal.SizeOf(value);
			if (m_offset + size > m_count)
			{
				ResizeBuffer(m_offset + size);
			}

			// The cursor advances by the value WriteData returns, not by size.
			m_offset += ksFixedDataWriter.WriteData<T>(m_buffer, m_count, m_offset, value);
		}

		/// <summary>
		/// Read a single byte at the current position. Position is advanced.
		/// </summary>
		public byte Read()
		{
			if (m_offset < m_count)
			{
				return m_buffer[m_offset++];
			}

			throw new IndexOutOfRangeException();
		}

		/// <summary>
		/// Copies a section of the data from the reading offset.
		/// </summary>
		public byte[] ReadBytes(int count = -1)
		{
			if (count < 0)
			{
				// A negative count reads everything that remains. For example, Count 10 and Offset
				// 4 give 6 bytes.
				count = m_count - m_offset; // Remaining count
			}

			if (m_offset + count <= m_count)
			{
				byte[] result = new byte[count];
				Buffer.BlockCopy(m_buffer, m_offset, result, 0, count);
				m_offset += count;
				return result;
			}

			throw new IndexOutOfRangeException();
		}

		/// <summary>
		/// Attempts to read a href="http://msdn.microsoft.com/en-us/library/aa288471(v=vs.71).aspx">POD struct</a>.
		/// </summary>
		public T Read<T>() where T : struct
		{
			// Marshal.SizeOf throws if T is not a layout the marshaller can size.
			int size = Marshal.SizeOf(default(T));

			if (m_offset + size <= m_count)
			{
				T result = ksFixedDataParser.ParseFromBytes<T>(m_buffer, m_offset);
				m_offset += size;
				return result;
			}

			throw new IndexOutOfRangeException();
		}

		/// <summary>
		/// Gets a segment without doing any data copying, which treats the current
		/// stream buffer as read-only, and is read-locked until this Segment object is
		/// released.
		/// </summary>
		public bool TryGetSegment(out Segment segment, int offset = 0, int count = -1)
		{
			segment = null;

			// An empty stream never yields a segment, because every offset is at or past a Count
			// of 0.
			if (offset >= m_count)
			{
				return false;
			}

			if (count < 0)
			{
				count = m_count - offset;
			}

			if (offset + count <= m_count)
			{
				// The segment points at the live array, not a copy. The Write methods throw until
				// the segment is released.
				segment = new Segment(this, m_buffer, offset, count);
				m_segements.Add(segment);

				return true;
			}

			return false;
		}

		public void Release()
		{
			if (m_segements.Count > 0)
			{
				// Segments must be released first; otherwise the instance would go back to the
				// pool while it is still being read.
				throw new Exception("Cannot release StreamBuffer while Segments count is > 0");
			}

			lock (m_pool)
			{
				// Enqueue is allowed while the pool holds 20 or fewer, so the pool can reach 21
				// entries. Arrays over 50,000 bytes are left out of the pool: after doubling from
				// 256, a 32,768-byte array is pooled, but a 65,536-byte one is not.
				if ((m_pool.Count > POOL_SIZE_LIMIT) || (m_buffer.Length > BUFFER_SIZE_LIMIT))
				{
					return;
				}

				if (!m_released)
				{
					m_released = true;
					// Resets Count and Offset but leaves the old bytes in the array for the next
					// user.
					Clear(false);
					m_pool.Enqueue(this);
				}
			}
		}

		#endregion
	}
}
