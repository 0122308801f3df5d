/*
 * Keeps a singly linked chain of nodes with head, tail and count, plus a cursor (the current node
 * and the last live node before it) that Next(), ResetCurrent() and the enumerator move, and that
 * the insert and remove methods read and adjust. Removing a node unlinks it from the chain but
 * leaves its Next link in place and flags it Removed. A walk paused on a removed node can
 * therefore still step forward, and it skips any removed nodes it meets. InsertNext,
 * InsertPrevious and RemoveCurrent act relative to the cursor, so they are meant to be called
 * between Next() steps or inside a foreach. Index-based access walks from the head, except the
 * last index, which uses the tail.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace VALSANO.Reactor
{
	/// <summary>
	/// A linked list with some convenient features for a Unity context
	/// such as having the ability to iterate easily while removing and adding elements without adding garbage, a
	/// reference to the last returned node by the Next function, etcera.
	/// </summary>
	public class ksLinkedList<T> : IList<T>, IList
	{
		public int Count => m_count;
		public T First { get { return m_head != null ? m_head.Value : default; } }
		public T Last { get { return m_tail != null ? m_tail.Value : default; } }
		/// <summary>
		/// Setting is only allowed while a walk has a current node; it overwrites that node's value
		/// in place, and otherwise throws MemberAccessException.
		/// </summary>
		public T Current { get { return m_current != null ? m_current.Value : default; } set { if (m_current == null) throw new MemberAccessException("Current can only be set while iterating the list."); m_current.Value = value; } }
		bool ICollection<T>.IsReadOnly => false;
		bool IList.IsReadOnly => false;
		bool IList.IsFixedSize => false;
		object ICollection.SyncRoot => this;
		bool ICollection.IsSynchronized => false;
		object IList.this[int index] { get => this[index]; set => this[index] = (T)value; }
		/// <summary>
		/// Both accessors check the index against Count and then walk from the head, so index k
		/// costs k steps; the last index is the one shortcut, served from m_tail.
		/// </summary>
		public T this[int index]
		{
			get
			{
				ValidateIndex(index);

				return GetNodeAt(index).Value;
			}
			set
			{
				ValidateIndex(index);
				
				GetNodeAt(index).Value = value;
			}
		}

		Node m_head;
		Node m_tail;
		/// <summary>
		/// m_current is the node the cursor sits on. m_previous is the last non-removed node before
		/// it, or null when there is none. It is the node whose Next link gets rewired to unlink
		/// the current node or to insert around it.
		/// </summary>
		Node m_current;
		Node m_previous;
		int m_count;

		/// <summary>
		/// Initializes a new instance of the <see cref="ksLinkedList{T}"/> class.
		/// </summary>
		public ksLinkedList()
		{}

		/// <summary>
		/// Initializes a new instance of the <see cref="ksLinkedList{T}"/> class.
		/// </summary>
		/// <param name="values"></param>
		public ksLinkedList(IEnumerable<T> values)
		{
			// Appends in enumeration order, so the list keeps the source order.
			foreach (var value in values)
			{
				Add(value);
			}
		}

		/// <summary>
		/// Inserts the given value at the end of this ksLinkedList.
		/// </summary>
		/// <param name="value"></param>
		public void Add(T value)
		{
			// Leaves the cursor alone; because walks follow Next links, a value appended during a
			// walk is still reached later in that walk.
			var node = new Node(value);

			if(m_tail != null)
				m_tail.Next = node;

			m_tail = node;

			if(m_head == null)
				m_head = node;

			m_count++;
		}

		public void Insert(int index, T value)
		{
			// The bound is Count + 1, so index == Count is accepted and handled as an append; with
			// Count 3, indices 0 to 3 are allowed.
			ValidateIndex(index, m_count + 1);

			if(index == m_count)
			{
				Add(value);
				return;
			}

			var node = new Node(value);

			if(index == 0)
			{
				node.Next = m_head;
				m_head = node;

				if(m_current != null && m_previous == null)
					m_previous = node;
			}
			else
			{
				var previous = GetNodeAt(index - 1);

				node.Next = previous.Next;
				previous.Next = node;

				// If the new node lands right after m_previous, it now sits just before the cursor
				// and becomes its predecessor; otherwise a later RemoveCurrent would rewire
				// m_previous past the current node and drop the new one too.
				if(previous == m_previous)
					m_previous = node;
			}

			m_count++;
		}

		/// <summary>
		/// Places the value just before the cursor: after m_previous, or at the head when there is
		/// none (not iterating, or the cursor is on the first node). It then becomes m_previous, so
		/// RemoveCurrent still unlinks the right node.
		/// </summary>
		public void InsertPrevious(T value)
		{
			var node = new Node(value);

			if(m_previous == null)
			{
				node.Next = m_head;
				m_head = node;

				if(m_current != null)
					m_previous = node;
			}
			else
			{
				node.Next = m_previous.Next;
				m_previous.Next = node;
				m_previous = node;
			}

			m_count++;
		}

		public void InsertNext(T value)
		{
			// if we are not iterating, just insert the value at the end:
			if (m_current == null)
			{
				Add(value);
				return;
			}

			var node = new Node(value);

			if (m_current.Removed)
			{
				// if we are iterating, and the current node has been removed, insert the value after m_previous node:
				if (m_previous == null)
				{
					node.Next = m_head;
					m_head = node;
				}
				else
				{
					node.Next = m_previous.Next;
					m_previous.Next = node;
				}
			}
			else
			{ 
				// if we are iterating, insert the value after the currently iterated node:
				node.Next = m_current.Next;
			}


			// The new node is the last one exactly when it has no successor.
			if (node.Next == null)
				m_tail = node;

			// In the live case this links the current node to the new one. In the removed case it
			// points the removed current node at the new one, so the next Next() step lands on it.
			// For example, walking [a,b,c], on b call RemoveCurrent and then InsertNext(x): a
			// links to x and x links to c, while b's Next becomes x, so Next() yields x and then
			// c.
			m_current.Next = node;

			m_count++;
		}

		/// <summary>
		/// Removes the currently iterated value from this list if it has not been removed already.
		/// Use after calling Next() to remove the current value from this list.
		/// </summary>
		/// <returns></returns>
		public bool RemoveCurrent()
		{
			// Unlinks in one step through m_previous; it returns false when no walk is active or
			// the current node is already removed, so a second call removes nothing.
			if(m_current != null && !m_current.Removed)
			{
				Remove(m_previous, m_current);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Removes the first instance of the item in this ksLinkedList containing the given Value.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public bool Remove(T value)
		{
			// When the cursor's own value matches, it is removed through the cursor so m_previous
			// stays valid; otherwise the first live match from the head is unlinked.
			if(m_current != null && !m_current.Removed && EqualityComparer<T>.Default.Equals(m_current.Value, value))
				Remove(m_previous, m_current);
			else
			{
				var node = m_head;
				Node previous = null;

				while(node != null && !EqualityComparer<T>.Default.Equals(node.Value, value))
				{
					previous = node;
					node = node.Next;
				}

				if (node == null)
					return false;

				// If the match is the cursor's predecessor, the predecessor moves back one node so
				// the cursor still has a live node to rewire.
				if(node == m_previous)
					m_previous = previous;

				Remove(previous, node);
			}

			return true;
		}

		/// <summary>
		/// Removes the item at the given index from this ksLinkedList, shifting the positions of all items after it.
		/// </summary>
		/// <param name="index"></param>
		public void RemoveAt(int index)
		{
			ValidateIndex(index);

			// The head has no predecessor; for any other index the node before the target is
			// fetched so its Next can be rewired.
			if (index == 0)
			{
				if (m_head == m_previous)
					m_previous = null;

				Remove(null, m_head);
				return;
			}

			var node = GetNodeAt(index - 1);
			if (node.Next == m_previous)
				m_previous = node;

			Remove(node, node.Next);
		}

		/// <summary>
		/// Removes all elements from this ksLinkedList.
		/// </summary>
		public void Clear()
		{
			var node = m_head;
			while(node != null)
			{
				var nextNode = node;
				node = node.Next;
				// Unlinks every node; a paused enumerator sitting on one then finds no successor
				// and ends at its next step.
				nextNode.Next = null;
			}

			m_head = null;
			m_tail = null;
			m_current = null;
			m_previous = null;
			m_count = 0;
		}

		/// <summary>
		/// Returns the index in this ksLinkedList of the first element containing the given value
		/// Returns -1 if the element is not in this ksLinkedList.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public int IndexOf(T value)
		{
			// Only live nodes are on the chain from m_head, so removed values are neither found
			// nor counted in the index.
			var node = m_head;
			int index = 0;

			while (node != null)
			{
				if (EqualityComparer<T>.Default.Equals(node.Value, value))
					return index;
					
				node = node.Next;
				index++;
			}

			return -1;
		}

		/// <summary>
		/// Returns whether or not the given element is contained in this ksLinkedList.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public bool Contains(T value)
		{
			return IndexOf(value) != -1;
		}

		/// <summary>
		/// Copies the elements of this ksLinkedList to the given array.
		/// IMPORTANT: The given array must be properly allocated and must have enough space to fit all of the elements in this ksLinkedList.
		/// </summary>
		/// <param name="array"></param>
		/// <param name="arrayIndex"></param>
		/// <exception cref="ArgumentNullException"></exception>
		/// <exception cref="ArgumentOutOfRangeException"></exception>
		/// <exception cref="ArgumentException"></exception>
		public void CopyTo(T[] array, int arrayIndex)
		{
			if (array == null)
				throw new ArgumentNullException(nameof(array));

			if (arrayIndex < 0)
				throw new ArgumentOutOfRangeException(nameof(arrayIndex), arrayIndex, $"{nameof(arrayIndex)} cannot be less than 0");

			// The whole range is checked before anything is copied, so no partial copy happens;
			// for example, Length 5, arrayIndex 2 and Count 4 needs 6 slots and throws.
			if (array.Length < arrayIndex + m_count)
				throw new ArgumentException($"{nameof(array)} size is too small.  {nameof(array)}.Length: {array.Length} " +
					$"{nameof(arrayIndex)}: {arrayIndex}" +
					$"Count: {m_count}");

			var node = m_head;
			while (node != null)
			{
				array[arrayIndex] = node.Value;
				node = node.Next;
				arrayIndex++;
			}
		}

		/// <summary>
		/// Moves iteration to the next node in this list.
		/// Values which are removed in Next iterations will be skipped.
		/// Removed values will not be returned by next.
		/// </summary>
		/// <returns></returns>
		public bool Next()
		{
			// With no cursor the walk begins at the head, so after a false return the next call
			// restarts from the first node.
			if(m_current == null)
			{
				m_current = m_head;
				m_previous = null;
			}
			else
			{
				// A removed current node is off the chain, so the predecessor stays where it was.
				if (!m_current.Removed)
					m_previous = m_current;

				// Removed nodes keep their Next link, so stepping from one still reaches the rest
				// of the chain. For example, walking [a,b,c] and removing b while on it leaves
				// b.Next at c, so the next step lands on c with m_previous still a.
				m_current = m_current.Next;

				// skip removed nodes
				while (m_current != null && m_current.Removed)
					m_current = m_current.Next;
			}
			
			if(m_current == null)
			{
				m_previous = null;
				return false;
			}

			return true;
		}

		/// <summary>
		/// Resets Current to null.
		/// </summary>
		public void ResetCurrent()
		{
			// Abandons a walk early; without it, a later Next() continues from the old position
			// and the cursor methods still act on it.
			m_current = null;
			m_previous = null;
		}

		/// <summary>
		/// Iterating values can occur while removing values from, or adding values to this ksLinkedList.
		/// If new values are adding while iterating, their order is conserved.
		/// </summary>
		/// <returns></returns>
		public IEnumerator<T> GetEnumerator()
		{
			// Drives the same cursor fields as Next(), so RemoveCurrent, InsertNext and
			// InsertPrevious can be called inside a foreach over this list.
			var current = m_head;
			Node previous = null;

			while (current != null)
			{
				if (!current.Removed)
				{
					m_current = current;
					m_previous = previous;

					yield return current.Value;

					previous = m_previous;

					// Checked after the yield because the loop body may have removed this value; a
					// removed node must not become the predecessor.
					if (!current.Removed)
						previous = current;
				}

				current = current.Next;
			}

			// Reached only when the walk runs to its end; a loop left early with break leaves the
			// cursor set.
			m_current = null;
			m_previous = null;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		private void ValidateIndex(int index, int count)
		{
			if (index < 0 || index >= count)
				throw new ArgumentOutOfRangeException(nameof(index), $"Index {index} out of range. Count: {m_count}");
		}

		private void ValidateIndex(int index)
		{
			ValidateIndex(index, m_count);
		}

		/// <summary>
		/// Expects an index already validated; the tail shortcut makes access to the last item
		/// constant time.
		/// </summary>
		private Node GetNodeAt(int index)
		{
			if (index == (m_count - 1))
				return m_tail;

			var node = m_head;

			for (int i = 0; i < index; i++)
			{
				node = node.Next;
			}

			return node;
		}

		/// <summary>
		/// Unlinks node from previous (null when node is the head) but keeps node.Next and flags
		/// node as Removed, so walks paused on it can move on and skip it. Removing the tail makes
		/// previous the new tail; removing the only node leaves both head and tail null.
		/// </summary>
		private void Remove(Node previous, Node node)
		{
			if (previous != null)
				previous.Next = node.Next;

			if (node == m_tail)
				m_tail = previous;

			if (node == m_head)
				m_head = node.Next;

			m_count--;
			node.Removed = true;
		}

		int IList.Add(object value)
		{
			Add((T)value);
			return Count - 1;
		}

		bool IList.Contains(object value)
		{
			return Contains((T)value);
		}

		int IList.IndexOf(object value)
		{
			return IndexOf((T)value);
		}

		void IList.Insert(int index, object value)
		{
			Insert(index, (T)value);
		}

		void IList.Remove(object value)
		{
			Remove((T)value);
		}

		void ICollection.CopyTo(Array array, int arrayIndex)
		{
			CopyTo((T[])array, arrayIndex);
		}

		private class Node
		{
			public T Value;
			public Node Next;
			/// <summary>
			/// Set once the node leaves the chain; walks use it to recognise nodes to skip.
			/// </summary>
			public bool Removed;

			public Node(T value)
			{
				Value = value;
			}
		}
	}
}
