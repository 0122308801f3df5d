using System.IO;
using VALSANO.Reactor;

namespace Codec
{
	internal class BinaryPayloadDecoder : CodecBase
	{
		private BlockDecoder m_blockDecoder;

		internal static void Reset(byte[] model)
		{
			BlockDecoder.LoadModel(model);
		}

		internal override void Process(byte[] data, int pos, int elementSize, PacketKind packetType, out int count, out byte[] outBytes)
		{
			count = (int)ksFixedDataParser.ParseEncodedUInt(data, ref pos);
			int encodedLength = (int)ksFixedDataParser.ParseEncodedUInt(data, ref pos);
			MemoryStream output = new MemoryStream();
			CodecContext context = new CodecContext();
			context.Input = new BinaryReader(new MemoryStream(data, pos, encodedLength));
			context.Output = new BinaryWriter(output);
			context.RowSize = elementSize;
			context.RowCount = count;
			context.EncodedLength = encodedLength;
			m_blockDecoder.Start(context, packetType == PacketKind.Snapshot || packetType == PacketKind.Chunk);
			m_blockDecoder.DecodeBlock();
			outBytes = output.GetBuffer();
		}

		internal override void Reset(byte[] data, int pos)
		{
			m_blockDecoder.LoadLowProbs(data, ref pos);
		}

		internal override void Finish(byte[] data, int pos)
		{
			m_blockDecoder.ReadHeader(data, ref pos);
		}

		public BinaryPayloadDecoder()
		{
			m_blockDecoder = new BlockDecoder();
		}
	}
}
