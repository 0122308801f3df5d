/*
 * Collects everything decoded for one server frame and applies it to the room in Flush, in an
 * order that lets later steps rely on earlier ones. The Queue, Set and Add methods only record:
 * transforms, players, controller changes, properties, events, sync group removals and
 * memberships, and input acks. An object without an Entity when its transform state is queued
 * counts as new, which sends its property updates to a list applied before it is activated. Flush
 * ends by destroying sync group members not updated this frame and acknowledging the summed input
 * count.
 */
using System;
using System.Collections.Generic;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;

namespace Codec
{
    class SyncBatch
    {
        protected const int Slot0 = 0;
        protected const int Slot1 = 1;
        protected const int Slot2 = 2;
        protected const int Slot3 = 3;

        private ksBaseRoom m_room;
        public ksBaseRoom Room
        {
            get => m_room;
        }

        private ulong m_frame;
        public ulong Frame
        {
            get => m_frame;
            set => m_frame = value;
        }

        private ulong m_serverTime;
        public ulong ServerTime
        {
            get => m_serverTime;
            set => m_serverTime = value;
        }

        private float m_frameDelta;
        public float FrameDelta
        {
            get => m_frameDelta;
            set => m_frameDelta = value;
        }

        private List<KeyValuePair<SyncObject, ksTransformState>> m_transformStates = new List<KeyValuePair<SyncObject, ksTransformState>>();
        /// <summary>
        /// QueueEntityUpdate checks this set, so an object's transform state must be queued before
        /// its properties for it to count as new.
        /// </summary>
        private HashSet<uint> m_newSyncObjectIds = new HashSet<uint>();
        private List<uint> m_newPlayers = new List<uint>();
        private List<ServerEvent> m_serverEvents = new List<ServerEvent>();
        private KeyValuePair<uint, ksMultiType>[] m_roomProperties;
        private List<KeyValuePair<SyncObject, PendingTransform>> m_pendingTransforms = new List<KeyValuePair<SyncObject, PendingTransform>>();
        /// <summary>
        /// Properties of new objects, applied in Flush before transforms activate them;
        /// m_entityProperties holds the rest, applied after the transforms.
        /// </summary>
        private List<KeyValuePair<SyncObject, KeyValuePair<uint, ksMultiType>[]>> m_newEntityProperties;
        private List<KeyValuePair<SyncObject, KeyValuePair<uint, ksMultiType>[]>> m_entityProperties;
        private List<KeyValuePair<ksBasePlayer, KeyValuePair<uint, ksMultiType>[]>> m_playerProperties;
        private List<KeyValuePair<SyncObject, ControllerUpdate>> m_controllerUpdates;
        private bool m_gravityChanged;
        private ksVector3 m_gravity;
        public static bool Verbose;
        private HashSet<uint> m_removedSyncGroups = new HashSet<uint>();
        /// <summary>
        /// Objects reported per sync group this frame; Flush destroys members still in that group
        /// whose LastUpdateFrame is behind the frame.
        /// </summary>
        private Dictionary<uint, HashSet<SyncObject>> m_syncGroupMembers = new Dictionary<uint, HashSet<SyncObject>>();
        /// <summary>
        /// Summed by AddInputAck and passed whole to AcknowledgeInput at the end of Flush.
        /// </summary>
        private int m_inputAcks;

        public SyncBatch(ksBaseRoom r)
        {
            m_room = r;
        }

        public void AddInputAck(int a)
        {
            m_inputAcks += a;
        }

        public void QueueTransformState(SyncObject obj, ksTransformState state)
        {
            // No Entity yet means the object is new, and Flush will activate it.
            if (obj.Entity == null)
            {
                m_newSyncObjectIds.Add(obj.Id);
            }

            m_transformStates.Add(new KeyValuePair<SyncObject, ksTransformState>(obj, state));
        }

        /// <summary>
        /// Returns the player from FindOrCreatePlayer at once; only when that call returns true is
        /// the id kept for ActivatePlayer in Flush.
        /// </summary>
        public ksBasePlayer QueuePlayer(uint playerId)
        {
            ksBasePlayer player = null;
            if (m_room.FindOrCreatePlayer(playerId, out player))
            {
                m_newPlayers.Add(playerId);
            }

            return player;
        }

        /// <summary>
        /// Replaces any earlier array; only the last one set is pushed in Flush.
        /// </summary>
        public void SetPropertyBatch(KeyValuePair<uint, ksMultiType>[] props)
        {
            m_roomProperties = props;
        }

        public void QueueEntityUpdate(SyncObject obj, KeyValuePair<uint, ksMultiType>[] props)
        {
            if (m_newSyncObjectIds.Contains(obj.Id))
            {
                if (m_newEntityProperties == null)
                {
                    m_newEntityProperties = new List<KeyValuePair<SyncObject, KeyValuePair<uint, ksMultiType>[]>>();
                }
                m_newEntityProperties.Add(new KeyValuePair<SyncObject, KeyValuePair<uint, ksMultiType>[]>(obj, props));
            }
            else
            {
                if (m_entityProperties == null)
                {
                    m_entityProperties = new List<KeyValuePair<SyncObject, KeyValuePair<uint, ksMultiType>[]>>();
                }
                m_entityProperties.Add(new KeyValuePair<SyncObject, KeyValuePair<uint, ksMultiType>[]>(obj, props));
            }
        }

        public void QueuePlayerUpdate(ksBasePlayer obj, KeyValuePair<uint, ksMultiType>[] props)
        {
            if (m_playerProperties == null)
            {
                m_playerProperties = new List<KeyValuePair<ksBasePlayer, KeyValuePair<uint, ksMultiType>[]>>();
            }
            m_playerProperties.Add(new KeyValuePair<ksBasePlayer, KeyValuePair<uint, ksMultiType>[]>(obj, props));
        }

        /// <summary>
        /// Flush adds g to the room's Gravity with += rather than assigning it.
        /// </summary>
        public void SetGravity(ksVector3 g)
        {
            m_gravityChanged = true;
            m_gravity = g;
        }

        public void QueueServerEvent(ServerEvent e)
        {
            m_serverEvents.Add(e);
        }

        /// <summary>
        /// Uses ServerEvent.CompareTo, giving ascending Order; List.Sort isn't stable, so events
        /// with equal Order may swap.
        /// </summary>
        public void SortServerEvents()
        {
            m_serverEvents.Sort();
        }

        /// <summary>
        /// Data is copied so the caller may reuse its array; decoding waits for
        /// ApplyEntityPredictors in Flush.
        /// </summary>
        public void QueuePendingTransform(SyncObject obj, SyncComponent type, int[] data, bool teleport)
        {
            PendingTransform info;
            info.Kind = type;
            info.Data = new int[data.Length];
            Array.Copy(data, info.Data, data.Length);
            info.Teleported = teleport;
            m_pendingTransforms.Add(new KeyValuePair<SyncObject, PendingTransform>(obj, info));
        }

        public void QueueControllerUpdate(SyncObject obj, uint controllerType, uint controllerAssetId)
        {
            if (m_controllerUpdates == null)
            {
                m_controllerUpdates = new List<KeyValuePair<SyncObject, ControllerUpdate>>();
            }
            m_controllerUpdates.Add(new KeyValuePair<SyncObject, ControllerUpdate>(obj, new ControllerUpdate(controllerType, controllerAssetId)));
        }

        /// <summary>
        /// The order of steps matters: time first, then players, controllers, new-object
        /// properties, transforms, room, entity and player properties, events, group removal, then
        /// predictors, stale member cleanup and the input ack.
        /// </summary>
        public void Flush()
        {
            m_room.PushTime(m_serverTime, m_frameDelta, m_frame);
            if (m_gravityChanged)
            {
                m_room.Gravity += m_gravity;
            }

            int playerCount = m_newPlayers.Count;
            for (int i = 0; i < playerCount; i++)
            {
                m_room.ActivatePlayer(m_newPlayers[i]);
            }

            if (m_controllerUpdates != null)
            {
                int objectStateUpdateCount = m_controllerUpdates.Count;
                for (int i = 0; i < objectStateUpdateCount; i++)
                {
                    KeyValuePair<SyncObject, ControllerUpdate> kvp = m_controllerUpdates[i];
                    // Objects already DESTROYED, such as by a destroy event in an earlier Flush,
                    // are skipped; others take the new controller and count as updated this frame.
                    if (kvp.Key.State != SyncObject.States.DESTROYED)
                    {
                        kvp.Key.ControllerType = kvp.Value.ControllerType;
                        kvp.Key.ControllerAssetId = kvp.Value.ControllerAssetId;
                        kvp.Key.ApplyControllerUpdate(true);
                        kvp.Key.LastUpdateFrame = m_frame;
                    }
                }
                m_controllerUpdates.Clear();
            }

            // Runs before the transform loop, so a new object has its properties when
            // ActivateSyncObject runs.
            if (m_newEntityProperties != null)
            {
                int objectPropertyUpdateCount = m_newEntityProperties.Count;
                for (int i = 0; i < objectPropertyUpdateCount; i++)
                {
                    KeyValuePair<SyncObject, KeyValuePair<uint, ksMultiType>[]> kvp = m_newEntityProperties[i];
                    m_room.UpdateEntityProperties(kvp.Key, kvp.Value, m_frame);
                }
            }

            int syncStateCount = m_transformStates.Count;
            for (int i = 0; i < syncStateCount; i++)
            {
                KeyValuePair<SyncObject, ksTransformState> entityUpdate = m_transformStates[i];
                SyncObject obj = entityUpdate.Key;
                obj.LastUpdateFrame = Frame;
                // A new object takes the whole received state as ServerState and is activated; an
                // existing one copies only position, rotation and scale, keeping its other
                // ServerState fields.
                if (obj.Entity == null)
                {
                    obj.ServerState = entityUpdate.Value;
                    m_room.ActivateSyncObject(obj);
                }
                else
                {
                    obj.ServerState.Position = entityUpdate.Value.Position;
                    obj.ServerState.Rotation = entityUpdate.Value.Rotation;
                    obj.ServerState.Scale = entityUpdate.Value.Scale;
                }
            }

            m_transformStates.Clear();

            if (m_roomProperties != null)
            {
                int roomPropCount = m_roomProperties.Length;
                for (int i = 0; i < roomPropCount; i++)
                {
                    m_room.PropertySync.Push(m_roomProperties[i].Key, m_roomProperties[i].Value);
                }
            }

            if (m_entityProperties != null)
            {
                int objectPropCount = m_entityProperties.Count;
                for (int i = 0; i < objectPropCount; i++)
                {
                    KeyValuePair<SyncObject, KeyValuePair<uint, ksMultiType>[]> kvp = m_entityProperties[i];
                    m_room.UpdateEntityProperties(kvp.Key, kvp.Value, m_frame);
                }
            }

            if (m_playerProperties != null)
            {
                int playerPropCount = m_playerProperties.Count;
                for (int i = 0; i < playerPropCount; i++)
                {
                    KeyValuePair<ksBasePlayer, KeyValuePair<uint, ksMultiType>[]> kvp = m_playerProperties[i];
                    foreach (KeyValuePair<uint, ksMultiType> item in kvp.Value)
                    {
                        // Each property of a player goes to its PropertySync one by one, in array
                        // order.
                        kvp.Key.PropertySync.Push(item.Key, item.Value);
                    }
                }
            }

            int serverEventCount = m_serverEvents.Count;
            for (int i = 0; i < serverEventCount; i++)
            {
                ServerEvent evt = m_serverEvents[i];
                m_room.ServerEvents.Enqueue(evt);

                // The object is marked DESTROYED now, while the destroy itself is only queued with
                // the room's events.
                if (evt is DestroySyncObjectEvent destroyEvt && destroyEvt.SyncObject != null)
                {
                    destroyEvt.SyncObject.State = SyncObject.States.DESTROYED;
                }
            }

            if (m_removedSyncGroups.Count > 0)
            {
                // The whole set goes to the room in one call, then is emptied.
                m_room.RemoveSyncGroups(m_removedSyncGroups);
                m_removedSyncGroups.Clear();
            }

            // Runs before the stale check, so transforms applied here also set LastUpdateFrame.
            ApplyEntityPredictors();

            foreach (KeyValuePair<uint, HashSet<SyncObject>> syncGroupItr in m_syncGroupMembers)
            {
                foreach (SyncObject syncObject in syncGroupItr.Value)
                {
                    // Example: at frame 42, a member still in group 3 whose last update was frame
                    // 41 is destroyed with true; one that moved to another group, or was updated
                    // at 42, stays.
                    if (syncObject != null &&
                        syncObject.SyncGroup == syncGroupItr.Key &&
                        syncObject.LastUpdateFrame < m_frame)
                    {
                        m_room.DestroySyncObject(syncObject, true);
                    }
                }
            }

            m_syncGroupMembers.Clear();

            m_room.AcknowledgeInput(m_inputAcks);
        }

        /// <summary>
        /// Decodes each pending transform into a server position, rotation or scale. Every entry
        /// counts as updated this frame and objects with a Predictor are registered as active, even
        /// when DecoderState is null and decoding is skipped.
        /// </summary>
        private void ApplyEntityPredictors()
        {
            int syncObjectCount = m_pendingTransforms.Count;
            for (int i = 0; i < syncObjectCount; i++)
            {
                KeyValuePair<SyncObject, PendingTransform> entry = m_pendingTransforms[i];
                SyncObject obj = entry.Key;
                obj.LastUpdateFrame = m_frame;
                if (obj.Predictor != null)
                {
                    m_room.AddActiveSyncObject(obj);
                }

                TransformDelta state = (TransformDelta)obj.DecoderState;
                if (state == null)
                {
                    continue;
                }

                switch (entry.Value.Kind)
                {
                    case SyncComponent.Position:
                        ksVector3 pos;
                        // With an amount of 0 the data goes through ToVector3 unscaled; otherwise
                        // ToVector3Scaled uses the amount.
                        if (state.PositionAmount == 0)
                        {
                            pos = VectorMath.ToVector3(entry.Value.Data);
                        }
                        else
                        {
                            pos = VectorMath.ToVector3Scaled(entry.Value.Data, state.PositionAmount);
                        }
                        obj.SetServerPosition(pos);
                        break;
                    case SyncComponent.Rotation:
                        ksQuaternion rot;
                        if (state.RotationAmount == 0)
                        {
                            ksVector3 vec = VectorMath.ToVector3(entry.Value.Data);
                            // Data[3] names the quaternion slot left out and must be 0 to 3; the
                            // three sent values fill the other slots in order. With index 1, X
                            // goes to slot 0, Y to slot 2 and Z to slot 3.
                            int index = entry.Value.Data[3];
                            float[] arr = new float[4];
                            arr[index > 0 ? 0 : 1] = vec.X;
                            arr[index > 1 ? 1 : 2] = vec.Y;
                            arr[index > 2 ? 2 : 3] = vec.Z;

                            float sqrMag = vec.MagnitudeSquared();
                            // The left-out slot is rebuilt as the non-negative square root of 1
                            // minus the others' squares: if ToVector3 gives (0.6, 0, 0) with index
                            // 1, slot 1 is √0.64 = 0.8, giving (0.6, 0.8, 0, 0).
                            arr[index] = sqrMag < 1f ? (float)Math.Sqrt(1d - sqrMag) : 0f;
                            rot = new ksQuaternion(arr[0], arr[1], arr[2], arr[3]);
                        }
                        else
                        {
                            int[] data = entry.Value.Data;
                            // Rounds 1/amount up to a power of two: an amount of 0.01 gives 100,
                            // log2 ≈ 6.64, ceiling 7, precision 128.
                            int precision = (int)Math.Pow(2.0, Math.Ceiling(Math.Log(1f / state.RotationAmount, 2.0)));
                            VectorMath.DecodeQuaternionInto(data, out rot, precision);
                        }
                        obj.SetServerRotation(rot);
                        break;
                    case SyncComponent.Scale:
                        ksVector3 scale;
                        if (state.ScaleAmount == 0)
                        {
                            scale = VectorMath.ToVector3(entry.Value.Data);
                        }
                        else
                        {
                            scale = VectorMath.ToVector3Scaled(entry.Value.Data, state.ScaleAmount);
                        }
                        obj.SetServerScale(scale);
                        break;
                    default:
                        break;
                }

                // Set for each entry that got past the DecoderState check, whatever its kind.
                obj.Teleported = entry.Value.Teleported;
            }

            m_pendingTransforms.Clear();
        }

        /// <summary>
        /// A set, so marking a group twice removes it once.
        /// </summary>
        public void MarkSyncGroupForRemoval(uint group)
        {
            m_removedSyncGroups.Add(group);
        }

        /// <summary>
        /// The group's set is created on first use; adding the same object again has no effect.
        /// </summary>
        public void AddSyncGroupMember(uint group, SyncObject obj)
        {
            HashSet<SyncObject> syncGroup = null;
            if (!m_syncGroupMembers.TryGetValue(group, out syncGroup))
            {
                syncGroup = new HashSet<SyncObject>();
                m_syncGroupMembers.Add(group, syncGroup);
            }
            syncGroup.Add(obj);
        }

        /// <summary>
        /// Picks which decoding ApplyEntityPredictors runs on a pending transform's Data.
        /// </summary>
        public enum SyncComponent : byte
        {
            Position = 0,
            Rotation = 1,
            Scale = 2,
        }

        /// <summary>
        /// Data is the private copy made in QueuePendingTransform.
        /// </summary>
        private struct PendingTransform
        {
            public SyncComponent Kind;
            public int[] Data;
            public bool Teleported;
        }

        private struct ControllerUpdate
        {
            public uint ControllerType;
            public uint ControllerAssetId;

            public ControllerUpdate(uint controllerType, uint controllerAssetId)
            {
                ControllerType = controllerType;
                ControllerAssetId = controllerAssetId;
            }
        }
    }
}
