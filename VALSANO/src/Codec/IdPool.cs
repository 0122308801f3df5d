using System;
using System.Collections.Generic;
using VALSANO.Reactor;

namespace Codec
{
    /// <summary>
    /// Maps encodings to reusable integer slots. Released slots only become reusable after
    /// CommitReleased, so an id is not handed out again within the same round.
    /// </summary>
    class IdPool
    {
        private int nextId = 0;

        List<uint> encodings = new List<uint>();                                  // entity encodings
        List<int> freeIds = new List<int>();                                      // indices to reuse
        HashSet<int> releasedIds = new HashSet<int>();                            // indices released since the last commit
        Dictionary<uint, int> indexByEncoding = new Dictionary<uint, int>();      // encoding to index
        public IdPool() { }

        int NextId()
        {
            // Reuse a freed index instead of always expanding the array.
            int id = nextId;
            // freeIds is sorted in descending order, so popping from the end takes the lowest free
            // id first.
            if (freeIds.Count > 0)
            {
                id = freeIds[freeIds.Count - 1];
                freeIds.RemoveAt(freeIds.Count - 1);    // Pop free index
            }
            else
            {
                nextId++;          // Creating new encoding
            }

            return id;
        }

        // Adds an empty entry and releases its index.
        public void AddEntry()
        {
            // Reserves a slot holding 0 and releases it straight away, so it is reused after the
            // next commit.
            encodings.Add(0);
            releasedIds.Add(nextId++);
        }

        public void Register(uint enc)
        {
            int id = NextId();

            // A reused id always lies below Count. A fresh id equals Count unless the list and
            // nextId have drifted apart.
            if (encodings.Count > id)
                // Overwrite a freed encoding slot
                encodings[id] = enc;
            else if (encodings.Count == id)
                encodings.Add(enc);     // Add a new encoding
            else
            {
                ksLog.Error(this,
                    "Next encoding id is not equal to the current entity array length.");
                return;
            }

            // Registering the same encoding again moves the lookup to the new slot, and the old
            // slot is not released.
            indexByEncoding[enc] = id;          // Tally where the encoding is
        }

        public uint GetValue(int idx)
        {
            if (idx >= 0 && encodings.Count > idx)
                return encodings[idx];

            ksLog.Error(this,
                "Out of bounds " + idx + " >= " + encodings.Count);
            return 0;
        }

        public bool Unregister(uint enc)
        {
            int id;
            if (indexByEncoding.TryGetValue(enc, out id))
            {
                // Get encoding's index
                indexByEncoding.Remove(enc);    // Clear tally
                releasedIds.Add(id);            // Release the index
                // The slot holds 0 until it is reused, which happens only after CommitReleased.
                encodings[id] = 0;              // Discard encoding

                return true;                    // Success!
            }

            return false;
        }

        public void Release(int idx)
        {
            releasedIds.Add(idx);
        }

        public void CommitReleased()
        {
            if (releasedIds.Count > 0)
            {
                foreach (int id in releasedIds)
                    freeIds.Add(id);
                releasedIds.Clear();

                // Descending sort so that removal from the end yields the smallest id.
                freeIds.Sort((a, b) => { return b - a; });
            }
        }
    }
}
