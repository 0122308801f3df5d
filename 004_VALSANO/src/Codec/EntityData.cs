namespace Codec
{
    internal class EntityData
    {
        public struct EntityRecord { public uint ps, pt; public Priority pu; public LifeState pv, pw, px; }
        public EntityData(EntityRecord r) {}
        public void SetDecodeFrameSections(bool b) {}
        public uint ReadCompressedValue() => 0;
        public float ReadCompressedFactor() => 0;
        public void SetModel(byte[] b) {}
        public void DecodeFrame(VALSANO.Reactor.ksStreamBuffer b, VALSANO.Reactor.Client.ksBaseRoom r) {}
    }
}
