using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;

namespace Codec {
	internal class FixedLengthDecompressor<Deserializer> : CodecBase where Deserializer : TransformBase, new() {
		private static HuffmanEncoder m_deserializer;
		private HuffmanEncoder m_idEncoder;

		internal static void Reset(byte[] data) {
			m_deserializer.SetSymbols(HuffmanEncoder.BytesToSymbols(data));
		}

		internal T0[] ReadStructArray<T0>(byte[] data, int pos = 0) where T0 : struct {
			int singleSize = Marshal.SizeOf(typeof(T0));
			byte[] buffer;
			int count;
			Process(data, pos, singleSize, PacketKind.Delta, out count, out buffer);

			T0[] ret = new T0[count];
			for(int i = 0; i < count; ++i) {
				IntPtr pnt = Marshal.AllocHGlobal(singleSize);
				Marshal.Copy(buffer, i * singleSize, pnt, singleSize);
				ret[i] = (T0)Marshal.PtrToStructure(pnt, typeof(T0));
				Marshal.FreeHGlobal(pnt);
			}

			return ret;
		}

		internal override void Process(byte[] data, int pos, int elementSize, PacketKind packetType, out int count, out byte[] outBytes) {
			bool syncgroup = ((packetType == PacketKind.Chunk) || (packetType == PacketKind.EntityBatch));
			outBytes = new byte[0];
			
			count = (int)BitConverter.ToUInt32(data, pos);
			pos += 4;

			bool isIdentity = BitConverter.ToBoolean(data, pos++);
			int sameMapCount = (int)BitConverter.ToUInt32(data, pos);
			pos += 4;
			HuffmanEncoder model;

			if(syncgroup) {
				if(isIdentity)
					m_idEncoder.ReadHeader(data, ref pos);
				else if(sameMapCount != 0) {
					List<uint> ids = new List<uint>();
					for(int i = 0; i < sameMapCount; ++i) {
						ids.Add((uint)BitConverter.ToUInt16(data, pos));
						pos += 2;
					}
					m_idEncoder.PrependSymbols(ids);
				}
				model = m_idEncoder;
			}
			else if(isIdentity) {
				model = new HuffmanEncoder();
				model.ReadHeader(data, ref pos);
			}
			else model = m_deserializer;

			model.Begin(outBytes, elementSize, count);

			int properBufferSize = BitConverter.ToInt32(data, pos);
			pos += 4;
			if(properBufferSize < 0 || properBufferSize > data.Length - pos) {
				throw new ArgumentException("Encoded buffer length exceeds the packet data.", "data");
			}
			byte[] buffer = new byte[properBufferSize];
			Buffer.BlockCopy(data, pos, buffer, 0, properBufferSize);
			pos += properBufferSize;

			Deserializer d = new Deserializer();
			d.Setup(buffer, model.GetSymbols(), elementSize, count, out outBytes);
			d.EnableCounters();
			d.Process();
			for(int i = 0; i < count; ++i) { d.ScatterBits(i * elementSize); }
			if(syncgroup) {
				m_idEncoder.SetFrequencies(d.GetCounters());
				m_idEncoder.BuildSymbols();
			}
		}
		internal override void Reset(byte[] data, int pos) {
			ksLog.Warning(this, "FLDecompressor.DeserializeFullObjectModel is not implemented");
		}
		internal override void Finish(byte[] data, int pos) {
			ksLog.Warning(this, "FLDecompressor.DeserializeUpdateObjectModel is not implemented");
		}
		public FixedLengthDecompressor() : base() {
			m_idEncoder = new HuffmanEncoder();
		}
		static FixedLengthDecompressor() {
			m_deserializer = new HuffmanEncoder();
		}

		#region To Be Deprecated
		[Obsolete("Deprecated 2018-01-31")]
		internal static void ReadLegacyPayload(ksBitIStream i, int elementSize, out byte[] data, out int count) {
			count = (int)i.ReadEncodedUInt();
			HuffmanEncoder deserializer = new HuffmanEncoder();
			data = new byte[0];
			deserializer.Begin(data, elementSize, count);
			uint h = i.ReadEncodedUInt();
			deserializer.EncodedBytes = new byte[h]; // empty header
			uint ctr = 0;
			uint temp = 0;
			for(; ctr < h; ++ctr) {
				temp = i.ReadBits(8);
				deserializer.EncodedBytes[ctr] = (byte)temp;
			}
			deserializer.ReadLegacyHeader(elementSize == Marshal.SizeOf(typeof(SlotUpdate)));
			uint bufferSize = i.ReadEncodedUInt();
			List<byte> buffer = new List<byte>((int)bufferSize);
			ctr = 0;
			for(; ctr < bufferSize; ++ctr) {
				temp = 0;
				temp = i.ReadBits(8);
				buffer.Add((byte)temp);
			}
			TransformBase decompressor = new TransformBase();
			decompressor.Setup(buffer.ToArray(), deserializer.GetSymbols(), elementSize, count, out data);
			decompressor.Process();
			for(int ind = 0; ind < count; ++ind) { decompressor.ScatterBits(ind * elementSize); }
		}
		#endregion
	}
}
