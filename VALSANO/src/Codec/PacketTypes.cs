using System.Runtime.InteropServices;

namespace Codec
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct SlotUpdate
	{
		public uint ObjectId;
		public uint FirstX;
		public uint FirstY;
		public uint FirstZ;
		public uint SecondX;
		public uint SecondY;
		public uint SecondZ;
		public uint ThirdX;
		public uint ThirdY;
		public uint ThirdZ;
		public ushort DirtyMask;
	}

	internal enum PacketKind : byte
	{
		Handshake = 2,
		Ping = 3,
		Pong = 4,
		Connect = 5,
		Disconnect = 6,
		Snapshot = 7,
		Delta = 8,
		Chunk = 9,
		EntityBatch = 10,
		PropertyBatch = 11,
		RoomBatch = 12,
		RpcBatch = 13,
		ScriptEvent = 14,
		Ack = 15,
		Nack = 16,
		Terminate = 17,
	}

	internal enum LifeState : byte
	{
		Empty = 0,
		Full = 1,
		Pending = 2,
		Active = 3,
		Retired = 4,
		Faulted = 5,
	}

	internal enum Priority : byte
	{
		None = 0,
		Low = 1,
		Normal = 2,
		High = 3,
		Critical = 4,
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct EntityTransformUpdate
	{
		public uint EntityId;
		public uint EntityType;
		public uint PosX;
		public uint PosY;
		public uint PosZ;
		public uint RotX;
		public uint RotY;
		public uint RotZ;
		public uint ScaleX;
		public uint ScaleY;
		public uint ScaleZ;
		public float PositionPrecision;
		public float RotationPrecision;
		public float ScalePrecision;
		public ushort DirtyBits;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct PropertyHeader
	{
		public const int HeaderLength = 6;
		public PropertyCode Code;
		public uint Sequence;

		public enum PropertyCode : ushort
		{
			None = 0,
			EntityStart = 4096,
			EntityUpdate = 4097,
			EntityEnd = 4098,
			ObjectSpawn = 4099,
			ObjectUpdate = 4100,
			ObjectRemove = 4101,
			ObjectSync = 4102,
			ObjectSnapshot = 4103,
			ControllerBase = 8192,
			ControllerUpdate = 8193,
			ControllerEnd = 8194,
			EventBase = 12288,
			EventFire = 12289,
			EventAck = 12290,
			Sentinel = 47789,

			// The server answers each client packet under the code that the client sent it with,
			// and sends frames under ObjectSync.
			HANDSHAKE = ObjectSnapshot,
			FRAME = ObjectSync,
			PONG = ObjectRemove,
			VALIDATE_AUTHENTICATION = EventBase,
			VALIDATE_MODEL = EventFire,
			IDLE = EventAck,
		}
	}
}
