/*
 * Serializes outgoing messages into a ksStreamBuffer, each as a ushort message code, a uint body
 * length and then the body. Variable-size bodies are first bit-packed into a byte list through
 * ksBitOStream and aligned to a whole byte, so their length is known before the header is written.
 * Fixed-size messages write their length as a constant.
 */
namespace Codec
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	using VALSANO.Reactor;
	using VALSANO.Reactor.Client;

	internal class PacketWriter
	{
		private const int ReportingThreshold = 10000;

		public static RevisionStamp CreateDefaultHeader()
		{
			return new RevisionStamp(1u, 4, 3);
		}

		/// <summary>
		/// The body is the single uint, hence length 4.
		/// </summary>
		public void WriteSessionId(uint sessionId, ksStreamBuffer buffer)
		{
			buffer.Write((ushort)4103);
			buffer.Write(4u);
			buffer.Write(sessionId);
		}

		/// <summary>
		/// The body is a uint byte count followed by the bytes, so the length field is the count
		/// plus 4. A null array is sent as a zero count with no bytes.
		/// </summary>
		public void WriteRawPacket(byte[] bytes, ksStreamBuffer buffer)
		{
			int length = (bytes != null) ? bytes.Length : 0;
			buffer.Write((ushort)12289);
			buffer.Write((uint)(length + 4));
			buffer.Write((uint)length);
			if (length > 0)
			{
				buffer.Write(bytes);
			}
		}

		/// <summary>
		/// The body holds a count byte, eight bytes per revision stamp, a uint payload size and the
		/// packed payload. For example, one stamp and a 20-byte payload give a length of 1 + 8 + 4
		/// + 20 = 33.
		/// </summary>
		public void WritePlayerPacket(ksPlayerAPI.Session session, ksMultiType[] args, ksStreamBuffer buffer)
		{
			List<RevisionStamp> revisions = new List<RevisionStamp>();
			revisions.Add(CreateDefaultHeader());
			List<byte> payload = new List<byte>();
			ksBitOStream stream = new ksBitOStream(payload);
			// One presence bit tells the reader whether a player id and token follow.
			if (session != null)
			{
				stream.WriteBits(1u, 1);
				stream.WriteMultiType(session.PlayerId);
				stream.WriteMultiType(session.Token);
			}
			else
			{
				stream.WriteBits(0u, 1);
			}
			if (args != null)
			{
				stream.WriteEncodedValue((uint)args.Length);
				foreach (ksMultiType arg in args)
				{
					MultiTypeSerializer.Serialize(arg, stream);
				}
			}
			else
			{
				stream.WriteEncodedValue(0u);
			}
			stream.Align();
			int length = 1 + 8 * revisions.Count + 4 + payload.Count;
			buffer.Write((ushort)12288);
			buffer.Write((uint)length);
			buffer.Write((byte)revisions.Count);
			foreach (RevisionStamp item in revisions)
			{
				buffer.Write(item.Id);
				buffer.Write(item.Major);
				buffer.Write(item.Minor);
			}
			buffer.Write((uint)payload.Count);
			if (payload.Count > 0)
			{
				for (int j = 0; j < payload.Count; j++)
				{
					buffer.Write(payload[j]);
				}
			}
		}

		public void WriteRoomRpc(uint rpcId, ksMultiType[] args, ksStreamBuffer buffer)
		{
			List<byte> list = new List<byte>();
			ksBitOStream stream = new ksBitOStream(list);
			this.WriteRpcBody(rpcId, args, stream);
			// Large payloads are only logged at debug level; they are still written in full.
			if (list.Count >= 10000)
			{
				ksLog.Debug(this, "Room RPC. (Id: " + rpcId + ", Size: " + list.Count + ", Reporting Threshold: " + 10000 + ")");
			}
			buffer.Write((ushort)4098);
			buffer.Write((uint)list.Count);
			if (list.Count > 0)
			{
				for (int i = 0; i < list.Count; i++)
				{
					buffer.Write(list[i]);
				}
			}
		}

		public void WriteEntityRpc(uint entityId, uint rpcId, ksMultiType[] args, ksStreamBuffer buffer)
		{
			List<byte> list = new List<byte>();
			ksBitOStream stream = new ksBitOStream(list);
			// The entity id is packed ahead of the shared RPC body.
			stream.WriteEncodedValue(entityId);
			this.WriteRpcBody(rpcId, args, stream);
			if (list.Count >= 10000)
			{
				ksLog.Debug(this, "Entity RPC. (Id: " + rpcId + ", Size: " + list.Count + ", Reporting Threshold: " + 10000 + ")");
			}
			buffer.Write((ushort)4099);
			buffer.Write((uint)list.Count);
			if (list.Count > 0)
			{
				for (int i = 0; i < list.Count; i++)
				{
					buffer.Write(list[i]);
				}
			}
		}

		public void WriteBatchRpc(IEnumerable<ksIEntity> entities, uint rpcId, ksMultiType[] args, ksStreamBuffer buffer)
		{
			// A null or empty entity set writes nothing at all, not even a header.
			if (entities == null || entities.Count() == 0)
			{
				ksLog.Warning(this, "Batch RPCs require at least one entity.");
				return;
			}
			List<byte> list = new List<byte>();
			ksBitOStream stream = new ksBitOStream(list);
			// The count is packed first, so the reader knows how many ids come before the RPC
			// body.
			stream.WriteEncodedValue((uint)entities.Count());
			foreach (ksIEntity entity in entities)
			{
				stream.WriteEncodedValue(entity.Id);
			}
			this.WriteRpcBody(rpcId, args, stream);
			if (list.Count >= 10000)
			{
				ksLog.Debug(this, "Batch RPC. (Id: " + rpcId + ", Size: " + list.Count + ", Reporting Threshold: " + 10000 + ")");
			}
			buffer.Write((ushort)4100);
			buffer.Write((uint)list.Count);
			if (list.Count > 0)
			{
				for (int i = 0; i < list.Count; i++)
				{
					buffer.Write(list[i]);
				}
			}
		}

		/// <summary>
		/// Packs the RPC id, the argument count and each argument; null args are sent as a count of
		/// 0, the same as an empty array. Align pads to a whole byte, so the list length is the
		/// exact body size.
		/// </summary>
		private void WriteRpcBody(uint rpcId, ksMultiType[] args, ksBitOStream stream)
		{
			stream.WriteEncodedValue(rpcId);
			if (args != null)
			{
				stream.WriteEncodedValue((uint)args.Length);
				foreach (ksMultiType arg in args)
				{
					MultiTypeSerializer.Serialize(arg, stream);
				}
			}
			else
			{
				stream.WriteEncodedValue(0u);
			}
			stream.Align();
		}

		public void WriteInputState(ksInputRegistrar registrar, ksInput input, ksStreamBuffer buffer)
		{
			List<byte> list = new List<byte>();
			ksBitOStream stream = new ksBitOStream(list);
			stream.WriteEncodedValue((uint)registrar.Controllers.Count);
			foreach (uint controller in registrar.Controllers)
			{
				stream.WriteEncodedValue(controller);
			}
			foreach (uint button in registrar.Buttons)
			{
				// Each button state takes 3 bits.
				stream.WriteBits((uint)input.GetState(button), 3);
			}
			stream.Align();
			// Counts four bytes for each axis value written after the packed bits.
			int size = list.Count + registrar.Axes.Count * 4;
			buffer.Write((ushort)4097);
			buffer.Write((uint)size);
			if (list.Count > 0)
			{
				for (int i = 0; i < list.Count; i++)
				{
					buffer.Write(list[i]);
				}
			}
			foreach (uint axis in registrar.Axes)
			{
				buffer.Write(input.GetAxis(axis));
			}
		}

		public void WriteInputStateCompact(ksInputRegistrar registrar, ksInput input, ksStreamBuffer buffer)
		{
			// Nothing at all is written when there are no buttons and no axes.
			if (registrar.Buttons.Count == 0 && registrar.Axes.Count == 0)
			{
				return;
			}
			List<byte> list = new List<byte>();
			ksBitOStream stream = new ksBitOStream(list);
			// The leading bit selects either 3-bit states or 1-bit down flags for every button
			// that follows; controllers are not sent in this form.
			stream.WriteBits((uint)(input.MultiButtonStateEnabled ? 1 : 0), 1);
			for (int i = 0; i < registrar.Buttons.Count; i++)
			{
				if (input.MultiButtonStateEnabled)
				{
					stream.WriteBits((uint)input.GetState(registrar.Buttons[i]), 3);
				}
				else
				{
					stream.WriteBits((uint)(input.IsDown(registrar.Buttons[i]) ? 1 : 0), 1);
				}
			}
			stream.Align();
			int size = list.Count + registrar.Axes.Count * 4;
			buffer.Write((ushort)4096);
			buffer.Write((uint)size);
			if (list.Count > 0)
			{
				for (int j = 0; j < list.Count; j++)
				{
					buffer.Write(list[j]);
				}
			}
			foreach (uint axis in registrar.Axes)
			{
				buffer.Write(input.GetAxis(axis));
			}
		}

		public void WriteTimeSync(ksStreamBuffer buffer, bool flag = false)
		{
			buffer.Write((ushort)4101);
			// Length 9 is the 8-byte tick count plus the flag byte.
			buffer.Write(9u);
			buffer.Write(DateTime.Now.Ticks);
			buffer.Write((byte)(flag ? 1 : 0));
		}

		public void WriteKeepAlive(ksStreamBuffer buffer)
		{
			buffer.Write((ushort)12290);
			// The body length is 0, so the header is the whole message.
			buffer.Write(0u);
		}
	}
}
