using System.Collections.Generic;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;

namespace Codec
{
	internal class BitStreamDecoder : EncodingStage
	{
		public override void DecodePlayerController(byte[] data, int pos, uint count, SyncBatch batch)
		{
			uint remaining = count;
			ksBitIStream stream = new ksBitIStream(data);
			stream.Seek(pos);
			uint inputAck = stream.ReadEncodedUInt();
			batch.AddInputAck((int)inputAck);
			for (; remaining > 0; remaining--)
			{
				uint entityId = stream.ReadEncodedUInt();
				SyncObject entity = Model.FindSyncObject(entityId);
				bool isRemote = stream.ReadBits(1) != 0;
				uint playerId = stream.ReadEncodedUInt();
				if (entity != null)
				{
					uint localId = isRemote ? 0 : playerId;
					uint remoteId = isRemote ? playerId : 0;
					batch.QueueControllerUpdate(entity, localId, remoteId);
				}
				stream.Align();
			}
			stream.Align();
		}

		public override void DecodeServerEvents(byte[] data, int pos, uint count, SyncBatch batch, uint syncGroup, IdPool ids)
		{
			uint remaining = count;
			ksBitIStream stream = new ksBitIStream(data);
			stream.Seek(pos);
			for (; remaining > 0; remaining--)
			{
				uint order = stream.ReadEncodedUInt();
				ServerEventDispatcher.ServerEventKind kind = (ServerEventDispatcher.ServerEventKind)stream.ReadEncodedUInt();
				switch (kind)
				{
					case ServerEventDispatcher.ServerEventKind.DestroySyncObject:
					{
						uint entityId = stream.ReadEncodedUInt();
						SyncObject entity = Model.FindSyncObject(entityId);
						if (entity != null && ids.Unregister(entityId))
						{
							DestroySyncObjectEvent destroyEvent = new DestroySyncObjectEvent();
							destroyEvent.Order = order;
							destroyEvent.SyncObject = entity;
							batch.QueueServerEvent(destroyEvent);
							Model.QueueDestroyById(entity.Id);
						}
						break;
					}
					case ServerEventDispatcher.ServerEventKind.PlayerJoin:
					{
						PlayerJoinEvent joinEvent = new PlayerJoinEvent();
						joinEvent.Order = order;
						joinEvent.PlayerId = stream.ReadEncodedUInt();
						batch.QueueServerEvent(joinEvent);
						break;
					}
					case ServerEventDispatcher.ServerEventKind.PlayerLeave:
					{
						PlayerLeaveEvent leaveEvent = new PlayerLeaveEvent();
						leaveEvent.Order = order;
						leaveEvent.PlayerId = stream.ReadEncodedUInt();
						batch.QueueServerEvent(leaveEvent);
						break;
					}
					case ServerEventDispatcher.ServerEventKind.RoomRpc:
					{
						stream.Align();
						RoomRpcEvent rpcEvent = new RoomRpcEvent();
						rpcEvent.Order = order;
						ReadRpc(stream, out rpcEvent.RpcId, out rpcEvent.Arguments);
						batch.QueueServerEvent(rpcEvent);
						break;
					}
					case ServerEventDispatcher.ServerEventKind.EntityRpc:
					{
						stream.Align();
						EntityRpcEvent rpcEvent = new EntityRpcEvent();
						rpcEvent.Order = order;
						rpcEvent.EntityId = stream.ReadEncodedUInt();
						ReadRpc(stream, out rpcEvent.RpcId, out rpcEvent.Arguments);
						batch.QueueServerEvent(rpcEvent);
						break;
					}
					case ServerEventDispatcher.ServerEventKind.MultiEntityRpc:
					{
						stream.Align();
						uint entityCount = stream.ReadEncodedUInt();
						MultiEntityRpcEvent rpcEvent = new MultiEntityRpcEvent();
						rpcEvent.Order = order;
						rpcEvent.EntityIds = new uint[entityCount];
						for (int i = 0; i < entityCount; i++)
						{
							rpcEvent.EntityIds[i] = stream.ReadEncodedUInt();
						}
						ReadRpc(stream, out rpcEvent.RpcId, out rpcEvent.Arguments);
						batch.QueueServerEvent(rpcEvent);
						break;
					}
					case ServerEventDispatcher.ServerEventKind.RemoveFromSyncGroup:
					{
						uint entityId = stream.ReadEncodedUInt();
						if (Model.FindSyncObject(entityId) != null && ids.Unregister(entityId))
						{
							Model.QueueMembershipRemoval(syncGroup, entityId);
						}
						break;
					}
				}
				stream.Align();
			}
			stream.Align();
			batch.SortServerEvents();
		}

		public override void DecodeClientProperties(byte[] data, int pos, uint count, bool notifyJoins, SyncBatch batch)
		{
			uint remaining = count;
			ksBitIStream stream = new ksBitIStream(data);
			stream.Seek(pos);
			while (remaining > 0)
			{
				uint playerId = stream.ReadEncodedUInt();
				bool isKnown = stream.ReadBits(1) == 1;
				uint propertyCount = stream.ReadEncodedUInt();
				ksBasePlayer player = batch.QueuePlayer(playerId);
				KeyValuePair<uint, ksMultiType>[] properties = new KeyValuePair<uint, ksMultiType>[propertyCount];
				for (int i = 0; i < propertyCount; i++)
				{
					uint propertyId = stream.ReadEncodedUInt();
					ksMultiType value = new ksMultiType();
					MultiTypeSerializer.Deserialize(value, stream);
					properties[i] = new KeyValuePair<uint, ksMultiType>(propertyId, value);
				}
				batch.QueuePlayerUpdate(player, properties);
				stream.Align();
				remaining--;
				if (notifyJoins && !isKnown)
				{
					PlayerJoinEvent joinEvent = new PlayerJoinEvent();
					joinEvent.Order = 0;
					joinEvent.PlayerId = playerId;
					batch.QueueServerEvent(joinEvent);
				}
			}
		}

		public override void DecodeEntityProperties(byte[] data, int pos, uint count, SyncBatch batch)
		{
			uint remaining = count;
			ksBitIStream stream = new ksBitIStream(data);
			stream.Seek(pos);
			for (; remaining > 0; remaining--)
			{
				uint entityId = stream.ReadEncodedUInt();
				uint propertyCount = stream.ReadEncodedUInt();
				KeyValuePair<uint, ksMultiType>[] properties = new KeyValuePair<uint, ksMultiType>[propertyCount];
				SyncObject entity;
				for (int i = 0; i < propertyCount; i++)
				{
					uint propertyId = stream.ReadEncodedUInt();
					ksMultiType value = new ksMultiType();
					MultiTypeSerializer.Deserialize(value, stream);
					properties[i] = new KeyValuePair<uint, ksMultiType>(propertyId, value);
				}
				entity = Model.FindSyncObject(entityId);
				if (entity != null)
				{
					batch.QueueEntityUpdate(entity, properties);
				}
				stream.Align();
			}
		}

		public override void DecodeRoomProperties(byte[] data, int pos, uint count, SyncBatch batch)
		{
			uint remaining = count;
			ksBitIStream stream = new ksBitIStream(data);
			stream.Seek(pos);
			ksVector3 gravity;
			if (remaining > 0)
			{
				KeyValuePair<uint, ksMultiType>[] properties = new KeyValuePair<uint, ksMultiType>[remaining];
				for (int i = 0; i < remaining; i++)
				{
					uint propertyId = stream.ReadEncodedUInt();
					ksMultiType value = new ksMultiType();
					MultiTypeSerializer.Deserialize(value, stream);
					properties[i] = new KeyValuePair<uint, ksMultiType>(propertyId, value);
				}
				batch.SetPropertyBatch(properties);
			}
			uint flags = stream.ReadBits(4);
			gravity = ksVector3.Zero;
			if ((flags & 1) != 0)
			{
				gravity.X += ksFixedDataParser.ParseFromUInt<float>(stream.ReadBits(32));
			}
			if ((flags & 2) != 0)
			{
				gravity.Y += ksFixedDataParser.ParseFromUInt<float>(stream.ReadBits(32));
			}
			if ((flags & 4) != 0)
			{
				gravity.Z += ksFixedDataParser.ParseFromUInt<float>(stream.ReadBits(32));
			}
			batch.SetGravity(gravity);
			if ((flags & 8) != 0)
			{
				batch.FrameDelta = ksFixedDataParser.ParseFromUInt<float>(stream.ReadBits(32));
			}
			stream.Align();
		}

		public override void DecodeWithIds(byte[] data, int pos, uint count, SyncBatch batch, uint syncGroup, IdPool ids)
		{
			ksLog.Error("BitStreamDecoder.DecodeNewEntities() is not supported at this time. Entity Data Lost.");
		}

		public override void DecodeEntityUpdates(byte[] data, int pos, uint count, SyncBatch batch, bool authoritative, uint syncGroup, IdPool ids)
		{
			ksLog.Error("BitStreamDecoder.DecodeEntityUpdates() is not supported at this time. Entity Data Lost.");
		}

		private static void ReadRpc(ksBitIStream stream, out uint rpcId, out ksMultiType[] args)
		{
			rpcId = stream.ReadEncodedUInt();
			uint argCount = stream.ReadEncodedUInt();
			args = new ksMultiType[argCount];
			for (int i = 0; i < argCount; i++)
			{
				args[i] = new ksMultiType();
				MultiTypeSerializer.Deserialize(args[i], stream);
			}
			stream.Align();
		}

		public BitStreamDecoder()
		{
		}
	}
}
