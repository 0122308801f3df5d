using VALSANO.Reactor.Client;

namespace Codec
{
	internal interface IPacketDecoder
	{
		void Decode(byte[] data, uint size, ksBaseRoom room);
	}
}
