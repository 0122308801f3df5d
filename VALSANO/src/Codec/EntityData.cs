using System;
using System.Collections.Generic;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;

namespace Codec
{
    /// <summary>
    /// The room's frame decoder. It is made from the handshake's record, which carries the frames
    /// per sync and the server delta (in microseconds, times ten to the power of the record's
    /// priority byte). Each frame becomes one SyncBatch that is queued for the room's next
    /// Update.
    ///
    /// A frame, after the 6-byte packet header: frame number (ulong), server time (ulong), frame
    /// delta (float), a section count (byte), then per section its kind (byte), item count (uint),
    /// sync group (uint), byte length (int) and bytes. Entity transforms use the fixed-length
    /// layouts (EntityTransformUpdate for new entities, SlotUpdate for updates); the other sections
    /// are bit streams read by BitStreamDecoder.
    /// </summary>
    internal class EntityData
    {
        public struct EntityRecord
        {
            public uint ps;
            public uint pt;
            public Priority pu;
            public LifeState pv;
            public LifeState pw;
            public LifeState px;
        }

        public enum Section : byte
        {
            Room = 0,
            Players = 1,
            NewEntities = 2,
            EntityUpdates = 3,
            EntityProperties = 4,
            Controllers = 5,
            Events = 6,
        }

        private readonly Queue<uint> m_values = new Queue<uint>();
        private readonly float m_factor;
        private bool m_decodeFrameSections = true;
        private byte[] m_model;
        private readonly SyncObjectRegistry m_registry = new SyncObjectRegistry();
        private readonly EntityFrameDecoder m_transforms = new EntityFrameDecoder();
        private readonly BitStreamDecoder m_streams = new BitStreamDecoder();
        private readonly Dictionary<uint, IdPool> m_ids = new Dictionary<uint, IdPool>();

        public EntityData(EntityRecord record)
        {
            m_values.Enqueue(record.ps);
            m_values.Enqueue(record.pt);
            m_factor = (float)Math.Pow(10, (byte)record.pu);
            m_transforms.Model = m_registry;
            m_streams.Model = m_registry;
        }

        /// <summary>When false, frames only advance time and their sections are skipped.</summary>
        public void SetDecodeFrameSections(bool decode)
        {
            m_decodeFrameSections = decode;
        }

        /// <summary>Returns the handshake's values in order: frames per sync, then the server delta.</summary>
        public uint ReadCompressedValue()
        {
            return m_values.Count > 0 ? m_values.Dequeue() : 0;
        }

        public float ReadCompressedFactor()
        {
            return m_factor;
        }

        public void SetModel(byte[] model)
        {
            m_model = model;
        }

        public void DecodeFrame(ksStreamBuffer buffer, ksBaseRoom room)
        {
            buffer.Offset = PropertyHeader.HeaderLength;
            SyncBatch batch = new SyncBatch(room);
            batch.Frame = buffer.Read<ulong>();
            batch.ServerTime = buffer.Read<ulong>();
            batch.FrameDelta = buffer.Read<float>();
            int sections = buffer.Read<byte>();
            for (int i = 0; i < sections; ++i)
            {
                Section kind = (Section)buffer.Read<byte>();
                uint count = buffer.Read<uint>();
                uint syncGroup = buffer.Read<uint>();
                int length = buffer.Read<int>();
                byte[] data = length > 0 ? buffer.ReadBytes(length) : new byte[0];
                if (m_decodeFrameSections)
                {
                    DecodeSection(kind, data, count, syncGroup, batch);
                }
            }
            m_registry.PruneDecoderStates(batch);
            m_registry.ProcessPendingChanges(batch);
            room.RoomUpdates.Enqueue(batch);
        }

        private void DecodeSection(Section kind, byte[] data, uint count, uint syncGroup, SyncBatch batch)
        {
            switch (kind)
            {
                case Section.Room: m_streams.DecodeRoomProperties(data, 0, count, batch); break;
                case Section.Players: m_streams.DecodeClientProperties(data, 0, count, true, batch); break;
                case Section.NewEntities: m_transforms.DecodeWithIds(data, 0, count, batch, syncGroup, Ids(syncGroup)); break;
                case Section.EntityUpdates: m_transforms.DecodeEntityUpdates(data, 0, count, batch, true, syncGroup, Ids(syncGroup)); break;
                case Section.EntityProperties: m_streams.DecodeEntityProperties(data, 0, count, batch); break;
                case Section.Controllers: m_streams.DecodePlayerController(data, 0, count, batch); break;
                case Section.Events: m_streams.DecodeServerEvents(data, 0, count, batch, syncGroup, Ids(syncGroup)); break;
                default: ksLog.Warning(this, "Unknown frame section " + kind); break;
            }
        }

        private IdPool Ids(uint syncGroup)
        {
            IdPool ids;
            if (!m_ids.TryGetValue(syncGroup, out ids))
            {
                ids = new IdPool();
                m_ids.Add(syncGroup, ids);
            }
            return ids;
        }
    }
}
