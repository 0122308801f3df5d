/*
 * Abstract base for decoding stages. Each stage reads count entries from a byte array, starting at
 * pos, into a SyncBatch. There is one abstract method each for player controller, server events,
 * client properties, entity properties, room properties, id-mapped data and entity updates.
 * Subclasses share the Tag and Mode constants and the Model registry, which is assigned from
 * outside through its property. The id-mapped, server-event and entity-update methods also receive
 * a sync group and an IdPool.
 */
using VALSANO.Reactor;

namespace Codec
{
    abstract class EncodingStage
    {
        protected const int Tag0 = 0;
        protected const int Tag1 = 1;
        protected const int Tag2 = 2;
        protected const int Tag3 = 3;
        protected const int Tag4 = 4;
        protected const int Tag5 = 5;
        protected const int Tag6 = 6;
        protected const int Tag7 = 7;
        protected const int Tag8 = 8;
        protected const int Tag9 = 9;

        protected const int Mode0 = 0;
        protected const int Mode1 = 1;
        protected const int Mode2 = 2;

        protected SyncObjectRegistry model;
        public SyncObjectRegistry Model
        {
            get { return model; }
            set { model = value; }
        }

        public abstract void DecodePlayerController(byte[] data, int pos, uint count, SyncBatch batch);
        /// <summary>
        /// The ServerEvents and WithIds variants take an IdPool for id mapping alongside the batch.
        /// </summary>
        public abstract void DecodeServerEvents(byte[] data, int pos, uint count, SyncBatch batch, uint syncGroup, IdPool ids);
        public abstract void DecodeClientProperties(byte[] data, int pos, uint count, bool notifyJoins, SyncBatch batch);
        public abstract void DecodeEntityProperties(byte[] data, int pos, uint count, SyncBatch batch);
        public abstract void DecodeRoomProperties(byte[] data, int pos, uint count, SyncBatch batch);
        public abstract void DecodeWithIds(byte[] data, int pos, uint count, SyncBatch batch, uint syncGroup, IdPool ids);
        public abstract void DecodeEntityUpdates(byte[] data, int pos, uint count, SyncBatch batch, bool authoritative, uint syncGroup, IdPool ids);
    }
}
