/*
 * Abstract codec: Process yields an output buffer and count from input bytes; Reset and Finish
 * take data and struct size.
 */
using VALSANO.Reactor;

namespace Codec
{
    abstract class CodecBase
    {
        internal abstract void Process(byte[] data, int bsize, int ccount, PacketKind ccmp, out int outcount, out byte[] outbuffer);
        internal abstract void Reset(byte[] data, int sizeOfStruct);
        internal abstract void Finish(byte[] data, int sizeOfStruct);
    }
}
