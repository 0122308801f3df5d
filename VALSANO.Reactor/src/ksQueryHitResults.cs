/*
 * Collection of query hits holding at most one blocking hit plus a lazily created list of touch
 * hits. Setting Block also sets HasBlock from the hit's IsValid, and Count and enumeration include
 * the block only when HasBlock is true. Enumeration yields touches first and the block last.
 */
namespace VALSANO.Reactor
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    // A second copy of ksIQueryHitResult; the build uses the fuller one in ksQueries.cs.
#if KS_QUERY_HIT_RESULT_COPY
    /// <summary>Interface to an item in a <see cref="ksQueryHitResults{T}"/> collection.</summary>
    public interface ksIQueryHitResult
    {
        /// <summary>The distance from the origin where the hit occurred.</summary>
        float Distance { get; }

        /// <summary>Returns <c>true</c> if the result is valid.</summary>
        bool IsValid { get; }
    }
#endif

    /// <summary>Results of a raycast, capsule cast, shape cast, or overlap query.</summary>
    public struct ksQueryHitResults<T> : IEnumerable<T>, IEnumerable
        where T : ksIQueryHitResult
    {
        private bool m_hasBlock;
        private T m_block;
        /// <summary>
        /// Created on first read of Touches. Because this is a struct, a copy made before that read
        /// does not share the list created later.
        /// </summary>
        private List<T> m_touches;

        /// <summary>Whether there is a block hit.</summary>
        public bool HasBlock { get { return m_hasBlock; } set { m_hasBlock = value; } }

        /// <summary>The block that was hit.</summary>
        public T Block { get { return m_block; } set { m_block = value; m_hasBlock = value.IsValid; } }

        /// <summary>The touch hits.</summary>
        public List<T> Touches
        {
            get
            {
                if (m_touches == null)
                    m_touches = new List<T>();

                return m_touches;
            }
        }

        /// <summary>The number of hits (includes the block and touches).</summary>
        public int Count { get { return (m_touches == null ? 0 : m_touches.Count) + (m_hasBlock ? 1 : 0); } }

        /// <summary>Gets the block hit. Returns <c>true</c> if this collection contains a block hit.</summary>
        public bool TryGetBlock(out T block)
        {
            // block receives the stored value even when HasBlock is false, which may be a default
            // or earlier hit.
            block = m_block;
            return HasBlock;
        }

        /// <summary>Sorts the touch hits by distance in ascending order.</summary>
        public void SortByDistance()
        {
            // Only touches are sorted, and the block stays last in enumeration. List.Sort is
            // unstable, so touches at equal distances may swap order.
            if (m_touches != null)
                m_touches.Sort((lhs, rhs)
                    => lhs.Distance < rhs.Distance ? -1
                    : (lhs.Distance > rhs.Distance ? 1
                    : 0));
        }

        /// <summary>Iterates over the touch hits, then the block hit.</summary>
        public IEnumerator<T> GetEnumerator()
        {
            if (m_touches != null)
                for (int i = 0; i < m_touches.Count; i++)
                    yield return m_touches[i];

            if (m_hasBlock)
                yield return m_block;
        }

        /// <summary>
        /// Non-generic path that forwards to the typed enumerator.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
