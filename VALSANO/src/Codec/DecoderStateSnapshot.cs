using VALSANO.Reactor.Client;

namespace Codec
{
    /// <summary>
    /// Decoder state that a sync object keeps between frames. While the object is in the
    /// registry's decoder update list, UpdateDecoder runs each frame; it returns false once there
    /// is nothing left to apply, which drops the object from the list.
    /// </summary>
    internal abstract class DecoderStateSnapshot
    {
        public abstract bool UpdateDecoder(SyncBatch batch, SyncObject syncOb);
    }
}
