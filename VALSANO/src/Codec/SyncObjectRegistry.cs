/*
 * Tracks pooled sync objects by id and the set of object ids in each sync group, and keeps the two
 * maps in step. AcquireSyncObject creates or regroups an object at once. Destroying objects,
 * clearing groups and removing members are only queued, and take effect when ProcessPendingChanges
 * runs. A separate list holds objects whose decoder state must be refreshed; PruneDecoderStates
 * updates them and drops those that finish or are marked WILL_DESTROY, the state
 * FindAndRemoveSyncOb sets on removal.
 */
using System.Collections.Generic;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;

namespace Codec
{
    internal class SyncObjectRegistry
    {
        /// <summary>
        /// 查找SyncOb对象
        /// </summary>
        public SyncObject FindSyncObject (uint syncId)
        {
            SyncObject syncOb = null;
            // Leaves syncOb null when the id is not registered, so callers get null rather than an
            // exception.
            m_syncObjects.TryGetValue(syncId, out syncOb);
            return syncOb;
        }

        /// <summary>
        /// 新建SyncOb对象, 或者更改为这个 syncGroup
        /// </summary>
        public SyncObject AcquireSyncObject (uint syncGroup, uint syncId)
        {
            SyncObject syncOb = null;
            // A new id takes an object from the shared pool and enters it in both maps. A known id
            // in a different group is moved from the old group's set to the new one. A known id in
            // the same group is returned unchanged.
            if (!m_syncObjects.TryGetValue(syncId, out syncOb))
            {
                syncOb = ksObjectPool<SyncObject>.Instance.AtomicFetch();
                syncOb.SyncGroup = syncGroup;
                syncOb.Id = syncId;
                syncOb.Teleported = true;
                m_syncObjects.Add(syncId, syncOb);
                OnSyncObjectAdded(syncGroup, syncId);
            }
            else if (syncOb.SyncGroup != syncGroup)
            {
                OnSyncObjectRemoved(syncOb.SyncGroup, syncId);
                syncOb.SyncGroup = syncGroup;
                OnSyncObjectAdded(syncGroup, syncId);
            }
            return syncOb;
        }

        void OnSyncObjectAdded (uint syncGroup, uint syncId)
        {
            HashSet<uint> groupObs = null;
            // Group sets are created on first use and are not removed here when they become empty;
            // only a queued group clear removes one.
            if (!m_syncGroups.TryGetValue(syncGroup, out groupObs))
            {
                groupObs = new HashSet<uint>();
                m_syncGroups.Add(syncGroup, groupObs);
            }
            groupObs.Add(syncId);
        }

        void OnSyncObjectRemoved (uint syncGroup, uint syncId)
        {
            HashSet<uint> groupObs = null;
            // Does nothing when the group has no set.
            if (m_syncGroups.TryGetValue(syncGroup, out groupObs))
            {
                groupObs.Remove(syncId);
            }
        }

        /// <summary>
        /// 注册需要刷新DecoderState的SyncObject
        /// </summary>
        /// <param name="syncOb">SyncOb.</param>
        public void AddToDecoderUpdateList (SyncObject syncOb)
        {
            // Appends without a duplicate check; PruneDecoderStates clears the flag set here when
            // it drops the object.
            m_decoderStateUpdateObjects.Add(syncOb);
            syncOb.InDecoderStateUpdateList = true;
        }

        /// <summary>
        /// 做 DecoderState 更新
        /// </summary>
        public  void PruneDecoderStates (SyncBatch batch)
        {
            // Walks backward so that the last element, swapped into slot i on removal, has already
            // been visited; list order is not kept. UpdateDecoder is called for every entry, even
            // one already marked WILL_DESTROY, because it is evaluated before the state check.
            for (int i = m_decoderStateUpdateObjects.Count - 1; i >= 0; --i)
            {
                SyncObject syncOb = m_decoderStateUpdateObjects[i];
                if (!syncOb.DecoderState.UpdateDecoder(batch, syncOb) || syncOb.State == SyncObject.States.WILL_DESTROY)
                {
                    syncOb.InDecoderStateUpdateList = false;
                    m_decoderStateUpdateObjects[i] = m_decoderStateUpdateObjects[m_decoderStateUpdateObjects.Count - 1];
                    m_decoderStateUpdateObjects.RemoveAt(m_decoderStateUpdateObjects.Count - 1);
                }
            }
        }

        /// <summary>
        /// remove a SyncObject
        /// </summary>
        public void QueueDestroyById(uint syncObId)
        {
            m_syncObjectRemovedQueue.Enqueue(syncObId);
        }
        /// <summary>
        /// removed a syncgroup and all the syncobs
        /// </summary>
        public void QueueGroupClear(uint groupId)
        {
            m_syncGroupRemovedQueue.Enqueue(groupId);
        }
        /// <summary>
        /// out the syncob from the syncgroup
        /// </summary>
        public void QueueMembershipRemoval(uint groupId, uint syncObId)
        {
            m_syncGroupOutQueue.Enqueue(new KeyValuePair<uint, uint>(groupId, syncObId));
        }

        /// <summary>
        /// process sync ob and sync group deletion
        /// </summary>
        public void ProcessPendingChanges (SyncBatch batch)
        {
            //sync group deletion
            while (m_syncGroupRemovedQueue.Count > 0)
            {
                var syncGroupId = m_syncGroupRemovedQueue.Dequeue();
                HashSet<uint> groupObs = null;
                // Each member is marked WILL_DESTROY and dropped from the object map, then the
                // group set is removed, so later queued destroys or membership removals for these
                // ids or this group find nothing and are skipped.
                if (m_syncGroups.TryGetValue (syncGroupId, out groupObs)) {
                    foreach (var i in groupObs)
                    {
                        FindAndRemoveSyncOb(i);
                    }
                }
                m_syncGroups.Remove(syncGroupId);
            }

            //sync object deletion
            while (m_syncObjectRemovedQueue.Count > 0)
            {
                // Ids already removed, for example by a group clear above, return null and are
                // skipped.
                var so = FindAndRemoveSyncOb(m_syncObjectRemovedQueue.Dequeue());
                if (so != null)
                {
                    OnSyncObjectRemoved(so.SyncGroup, so.Id);
                }
            }
            
            //out sync group
            while (m_syncGroupOutQueue.Count > 0)
            {
                var outQueueKvPair = m_syncGroupOutQueue.Dequeue();
                HashSet<uint> groupObs = null;
                //must find the group(sender filter may delete the groups)
                if (m_syncGroups.TryGetValue (outQueueKvPair.Key, out groupObs)) {
                    // the sync ob may be destroyed from this group
                    if (groupObs.Remove (outQueueKvPair.Value)) {
                        // Leaving a group also drops the object from the registry and marks it
                        // WILL_DESTROY before the batch gets it with its former group id; so is
                        // null if the id is no longer in the object map.
                        SyncObject so = FindAndRemoveSyncOb(outQueueKvPair.Value);
                        batch.AddSyncGroupMember(outQueueKvPair.Key, so);
                    }
                }
            }

        }
        SyncObject FindAndRemoveSyncOb(uint syncObId)
        {
            SyncObject syncOb = null;
            if (m_syncObjects.TryGetValue(syncObId, out syncOb)) {
                syncOb.State = SyncObject.States.WILL_DESTROY;
                m_syncObjects.Remove(syncObId);
            }
            return syncOb;
        }

        /// <summary>
        /// Object id to object, read by FindSyncObject and AcquireSyncObject.
        /// </summary>
        Dictionary<uint, SyncObject> m_syncObjects = new Dictionary<uint, SyncObject>();
        /// <summary>
        /// Group id to member ids; AcquireSyncObject keeps each id only in the set of its current
        /// SyncGroup.
        /// </summary>
        Dictionary<uint, HashSet<uint>> m_syncGroups = new Dictionary<uint, HashSet<uint>>();
        List<SyncObject> m_decoderStateUpdateObjects = new List<SyncObject>();
        /// <summary>
        /// Pending work, drained by ProcessPendingChanges in the order group clears, object
        /// destroys, membership removals.
        /// </summary>
        Queue<uint> m_syncObjectRemovedQueue = new Queue<uint>();
        Queue<uint> m_syncGroupRemovedQueue = new Queue<uint>();
        Queue<KeyValuePair<uint, uint>> m_syncGroupOutQueue = new Queue<KeyValuePair<uint, uint>>();
    }
}
