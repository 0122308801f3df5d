using VALSANO.Reactor;

namespace Codec
{
    abstract class EncodingStage
    {
        /// <summary>
        /// Plain numeric tags and modes shared by derived stages. Their meaning is defined by the
        /// subclasses.
        /// </summary>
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

        public abstract void DecodePlayerController(byte[] flags, int ent, uint enc, SyncBatch ubits);
        /// <summary>
        /// The ServerEvents and WithIds variants take an IdPool for id mapping alongside the batch.
        /// </summary>
        public abstract void DecodeServerEvents(byte[] flags, int ent, uint enc, SyncBatch ubits, uint ncomp, IdPool nprops);
        public abstract void DecodeClientProperties(byte[] flags, int ent, uint enc, bool trans, SyncBatch ubits);
        public abstract void Decode(byte[] flags, int ent, uint enc, SyncBatch ubits);
        public abstract void Skip(byte[] flags, int ent, uint enc, SyncBatch ubits);
        public abstract void DecodeWithIds(byte[] flags, int ent, uint enc, SyncBatch ubits, uint ncomp, IdPool nprops);
        public abstract void DecodeEntityUpdates(byte[] flags, int ent, uint enc, SyncBatch ubits, bool compressing, uint ncomp, IdPool nprops);
    }
}
