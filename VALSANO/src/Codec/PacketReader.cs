/*
 * Decodes fixed-layout packet bodies from a received frame buffer. Each method first sets the read
 * position to 6 to step over the header, then reads the fields in order.
 */
namespace Codec
{
	using VALSANO.Reactor;

	internal class PacketReader
	{
		public struct EntityRef
		{
			public uint Kind;

			public uint Id;

			public uint AltId;
		}

		public struct StateSnapshot
		{
			public byte State;

			public long Timestamp;
		}

		public EntityData.EntityRecord ReadEntity(ksStreamBuffer buffer)
		{
			buffer.Offset = 6;
			return new EntityData.EntityRecord
			{
				ps = buffer.Read<uint>(), 
				pt = buffer.Read<uint>(), 
				pu = (Priority)buffer.Read<byte>(), 
				pv = (LifeState)buffer.Read<byte>(), 
				pw = (LifeState)buffer.Read<byte>(), 
				px = (LifeState)buffer.Read<byte>()
			};
		}

		public byte[] ReadOptionalBytes(ksStreamBuffer buffer)
		{
			buffer.Offset = 6;
			// A nonzero leading uint means bytes follow; zero gives null.
			if (buffer.Read<uint>() != 0u)
			{
				return buffer.ReadBytes(-1);
			}
			return null;
		}

		public EntityRef ReadRef(ksStreamBuffer buffer)
		{
			buffer.Offset = 6;
			EntityRef result = default(EntityRef);
			result.Kind = buffer.Read<uint>();
			// A zero Kind means the second uint is stored as AltId, and any other Kind stores it
			// as Id; the field left unread stays 0.
			if (result.Kind == 0u)
			{
				result.AltId = buffer.Read<uint>();
			}
			else
			{
				result.Id = buffer.Read<uint>();
			}
			return result;
		}

		public StateSnapshot ReadState(ksStreamBuffer buffer)
		{
			buffer.Offset = 6;
			// The timestamp is read before the state byte, whatever order the struct declares them
			// in.
			return new StateSnapshot
			{
				Timestamp = buffer.Read<long>(), 
				State = buffer.Read<byte>()
			};
		}
	}
}
