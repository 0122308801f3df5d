/*
 * Defines the contract for a compression model: an identifier byte, a version, and serialization
 * to and from bytes.
 */
namespace VALSANO.Compression
{
    public abstract class BaseEncoderModel
    {
        protected ushort m_version = 0;

        public abstract byte CompressorId();

        public abstract ushort Version();

        public abstract void Serialize(System.IO.BinaryWriter writer);

        public abstract bool Deserialize(byte[] modelData);
    }
}
