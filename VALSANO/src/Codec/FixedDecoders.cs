using System;
using System.Text;
using System.Runtime.InteropServices;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;

namespace Codec {
	internal class FixedLengthDecoder : EncodingStage
	{

		public override void DecodeClientProperties(byte[] data, int pos, uint count, bool notifyJoins, SyncBatch batch) {
			ksLog.Error("FixedLengthDecoder.DecodeClientProperties() is not supported at this time. Client properties lost.");
		}

		public override void DecodeEntityProperties(byte[] data, int pos, uint count, SyncBatch batch) {
			ksLog.Error("FixedLengthDecoder.DecodeEntityProperties() is not supported at this time. Entity properties lost.");
		}

		public override void DecodeRoomProperties(byte[] data, int pos, uint count, SyncBatch batch) {
			ksLog.Error("FixedLengthDecoder.DecodeRoomProperties() is not supported at this time. Room properties lost.");
		}

		public override void DecodeServerEvents(byte[] data, int pos, uint count, SyncBatch batch, uint syncGroup, IdPool ids) {
			ksLog.Error("FixedLengthDecoder.DecodeServerEvents() is not supported at this time. Server events lost.");
		}

		public override void DecodePlayerController(byte[] data, int pos, uint count, SyncBatch batch) {
			ksLog.Error("FixedLengthDecoder.DecodePlayerController() is not supported at this time. Player controllers lost.");
		}

		public override void DecodeWithIds(byte[] data, int pos, uint count, SyncBatch batch, uint syncGroup, IdPool ids)
		{
            int size = Marshal.SizeOf(typeof(EntityTransformUpdate));
            for (int i = 0; i < count; i++)
            {
                EntityTransformUpdate header = ksFixedDataParser.ParseFromBytes<EntityTransformUpdate>(data, pos + i * size);
                if (header.EntityId == 0) { ids.AddEntry(); continue; } // mapping not in packet
                ids.Register(header.EntityId);
                ApplyEntityTransform(batch, ref header, syncGroup);
            }
        }

        protected void ApplyEntityTransform(SyncBatch batch, ref EntityTransformUpdate header, uint syncGroup)
        {
            TransformDelta util = new TransformDelta();

            System.Collections.BitArray bitArray = new System.Collections.BitArray(BitConverter.GetBytes(header.DirtyBits));
            util.PositionAmount = header.PositionPrecision;
            ksVector3 pos = new ksVector3();
            if (header.PositionPrecision != 0)
            {
                VectorMath.ApplySigns(header.PosX, header.PosY, header.PosZ, !bitArray[0], !bitArray[1], !bitArray[2], util.Position);
                pos = VectorMath.ToVector3Scaled(util.Position, header.PositionPrecision);
            }
            else
                pos = VectorMath.ToVector3Bits(header.PosX, header.PosY, header.PosZ);
            util.RotationAmount = header.RotationPrecision;
            ksQuaternion quat;
            int shifter = 4;
            int unshifter = shifter + 10;
            int rightShifted = (int)(header.DirtyBits << shifter >> unshifter);
            int divisor = 0;
            if (header.RotationPrecision != 0)
            {
                divisor = (int)Math.Pow(2, Math.Ceiling(Math.Log(1f / header.RotationPrecision, 2)));
                VectorMath.ApplySigns(header.RotX, header.RotY, header.RotZ, !bitArray[3], !bitArray[4], !bitArray[5], util.Rotation);
            }
            else
                VectorMath.BitsToInts(header.RotX, header.RotY, header.RotZ, util.Rotation);

            util.Rotation[3] = rightShifted;
            quat = VectorMath.DecodeQuaternion(util.Rotation, divisor);

            util.ScaleAmount = header.ScalePrecision;
            ksVector3 scale;
            if (header.ScalePrecision != 0)
            {
                VectorMath.ApplySigns(header.ScaleX, header.ScaleY, header.ScaleZ, !bitArray[6], !bitArray[6], !bitArray[6], util.Scale);
                scale = VectorMath.ToVector3Scaled(util.Scale, header.ScalePrecision);
            }
            else
                scale = VectorMath.ToVector3Bits(header.ScaleX, header.ScaleY, header.ScaleZ);

            SyncObject entity = Model.AcquireSyncObject(syncGroup, header.EntityId);
            entity.DecoderState = util; entity.Type = header.EntityType;
            ksTransformState transform = new ksTransformState();
            transform.Position = pos;
            transform.Rotation = quat;
            transform.Scale = scale;
            batch.QueueTransformState(entity, transform);
        }

        public override void DecodeEntityUpdates(byte[] data, int pos, uint count, SyncBatch batch, bool authoritative, uint syncGroup, IdPool ids)
        {
            int size = Marshal.SizeOf(typeof(SlotUpdate));
            for (int i = 0; i < count; i++)
            {
                // this check is a failsafe to make sure we arent receiving a bogus packet
                int k = 0;
                for (; k < size; k++)
                {
                    if (data[pos + i * size + k] != 0) break;
                }
                if (k == size) continue;

                SlotUpdate update = ksFixedDataParser.ParseFromBytes<SlotUpdate>(data, pos + i * size);
                update.ObjectId = ids.GetValue(i);
                if (update.ObjectId == 0)
                {
                    ksLog.Error(this, "Empty slot at " + i.ToString() + " SG " + syncGroup.ToString()); continue;
                }
                ApplySlotUpdate(batch, update, authoritative, syncGroup);
            }
        }

        protected void ApplySlotUpdate(SyncBatch batch, SlotUpdate header, bool authoritative, uint syncGroup)
        {
            SyncObject entity = Model.FindSyncObject(header.ObjectId);
            if (entity == null)
            {
                ksLog.Error("Unable to find object " + header.ObjectId + " SG " + syncGroup + ", Frame=" + batch.Frame); return;
            }
            TransformDelta util = (TransformDelta)entity.DecoderState;

            int[] pos = new int[3];
            int[] quat = new int[4];
            int[] scale = new int[3];
            System.Collections.BitArray bitArray = new System.Collections.BitArray(BitConverter.GetBytes(header.DirtyMask));
            util.IsDirty = bitArray[9];
            if (util.PositionAmount != 0)
            {
                VectorMath.ApplySigns(header.FirstX, header.FirstY, header.FirstZ, !bitArray[0], !bitArray[1], !bitArray[2], pos);
                if (authoritative) { util.PositionSnapshot = pos; }
                else { util.PositionSnapshot[0] += pos[0]; util.PositionSnapshot[1] += pos[1]; util.PositionSnapshot[2] += pos[2]; }
            }
            else
            {
                VectorMath.BitsToInts(header.FirstX, header.FirstY, header.FirstZ, pos);
                batch.QueuePendingTransform(entity, SyncBatch.SyncComponent.Position, pos, util.IsDirty);
            }
            quat[3] = header.DirtyMask << 4 >> 14;
            if (util.RotationAmount != 0)
            {
                VectorMath.ApplySigns(header.SecondX, header.SecondY, header.SecondZ, !bitArray[3], !bitArray[4], !bitArray[5], quat);
                if (authoritative) { util.RotationSnapshot = quat; }
                else
                {
                    util.RotationSnapshot[0] += quat[0]; util.RotationSnapshot[1] += quat[1]; util.RotationSnapshot[2] += quat[2]; util.RotationSnapshot[3] = quat[3];
                }
            }
            else
            {
                VectorMath.BitsToInts(header.SecondX, header.SecondY, header.SecondZ, quat);
                batch.QueuePendingTransform(entity, SyncBatch.SyncComponent.Rotation, quat, util.IsDirty);
            }
            if (util.ScaleAmount != 0)
            {
                VectorMath.ApplySigns(header.ThirdX, header.ThirdY, header.ThirdZ, !bitArray[6], !bitArray[7], !bitArray[8], scale);
                if (authoritative) util.ScaleSnapshot = scale;
                else { util.ScaleSnapshot[0] += scale[0]; util.ScaleSnapshot[1] += scale[1]; util.ScaleSnapshot[2] += scale[2]; }
            }
            else
            {
                VectorMath.BitsToInts(header.ThirdX, header.ThirdY, header.ThirdZ, scale);
                batch.QueuePendingTransform(entity, SyncBatch.SyncComponent.Scale, scale, util.IsDirty);
            }
            if (!entity.InDecoderStateUpdateList)
            {
                if (util.HasPositionChange || util.HasRotationChange || util.HasScaleChange)
                    Model.AddToDecoderUpdateList(entity);
            }

        }
	}

	internal class EntityFrameDecoder : FixedLengthDecoder
	{
		public override void DecodeWithIds(byte[] data, int pos, uint count, SyncBatch batch, uint syncGroup, IdPool ids)
		{
            int size = Marshal.SizeOf(typeof(EntityTransformUpdate));
            for (int i = 0; i < count; i++)
            {
                EntityTransformUpdate header = ksFixedDataParser.ParseFromBytes<EntityTransformUpdate>(data, pos + i * size);
                if (header.EntityId == 0) { ids.AddEntry(); continue; } // mapping not in packet
                ids.Register(header.EntityId);
                ApplyEntityTransform(batch, ref header, syncGroup);
            }
        }

        public override void DecodeEntityUpdates(byte[] data, int pos, uint count, SyncBatch batch, bool authoritative, uint syncGroup, IdPool ids)
        {
            int size = Marshal.SizeOf(typeof(SlotUpdate));
            for (int i = 0; i < count; i++)
            {
                // this check is a failsafe to make sure we arent receiving a bogus packet
                int k = 0;
                for (; k < size; k++)
                {
                    if (data[pos + i * size + k] != 0) break;
                }
                if (k == size) continue;

                SlotUpdate update = ksFixedDataParser.ParseFromBytes<SlotUpdate>(data, pos + i * size);
                update.ObjectId = ids.GetValue(i);
                if (update.ObjectId == 0)
                {
                    ksLog.Error(this, "Empty slot at " + i.ToString() + " SG " + syncGroup.ToString()); continue;
                }
                ApplySlotUpdate(batch, update, authoritative, syncGroup);
            }
        }
	}
}
