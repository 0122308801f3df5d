using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Codec;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;
using VALSANO.Reactor.Client.Adaptors;
using VALSANO.Reactor.Secret;
using Xunit;

namespace VALSANO.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// An in-memory connection: what the client writes is answered by Reply, and reads are
        /// served from the answers.
        /// </summary>
        private class MemoryConnection : ksConnection
        {
            public Func<ushort, List<byte[]>> Reply;
            private readonly List<byte> m_incoming = new List<byte>();
            private ksStreamBuffer.Segment m_readSegment;
            private IOHandler m_readCallback;
            public override event DisconnectHandler OnDisconnect;
            public override ksFrameInfo ReadProgress => default(ksFrameInfo);
            public override ksFrameInfo WriteProgress => default(ksFrameInfo);
            public override bool IsConnected => true;

            public override void Connect(string host, ushort port, ConnectHandler callback, object asyncState = null)
            {
                callback(this, SocketError.Success, asyncState);
            }

            public override void Disconnect(bool immediate)
            {
                OnDisconnect?.Invoke(this, SocketError.Success);
            }

            public override void Write(ksStreamBuffer.Segment segment, IOHandler callback, object asyncState = null)
            {
                ushort code = BitConverter.ToUInt16(segment.Array, segment.Offset);
                callback(this, segment, SocketError.Success, asyncState);
                foreach (byte[] packet in Reply(code))
                    m_incoming.AddRange(packet);
                Serve();
            }

            public override void Read(ksStreamBuffer.Segment segment, IOHandler callback, object asyncState = null)
            {
                m_readSegment = segment;
                m_readCallback = callback;
                Serve();
            }

            private void Serve()
            {
                if (m_readSegment == null || m_incoming.Count < m_readSegment.Count)
                    return;
                ksStreamBuffer.Segment segment = m_readSegment;
                IOHandler callback = m_readCallback;
                m_readSegment = null;
                m_incoming.CopyTo(0, segment.Array, segment.Offset, segment.Count);
                m_incoming.RemoveRange(0, segment.Count);
                callback(this, segment, SocketError.Success);
            }
        }

        private static byte[] Packet(PropertyHeader.PropertyCode code, List<byte> body)
        {
            List<byte> packet = new List<byte>(BitConverter.GetBytes((ushort)code));
            packet.AddRange(BitConverter.GetBytes((uint)body.Count));
            packet.AddRange(body);
            return packet.ToArray();
        }

        private static void Section(List<byte> frame, EntityData.Section kind, uint count, byte[] data)
        {
            frame.Add((byte)kind);
            frame.AddRange(BitConverter.GetBytes(count));
            frame.AddRange(BitConverter.GetBytes(0u));
            frame.AddRange(BitConverter.GetBytes(data.Length));
            frame.AddRange(data);
        }

        private static byte[] Frame()
        {
            EntityTransformUpdate spawn = new EntityTransformUpdate();
            spawn.EntityId = 5;
            spawn.EntityType = 3;
            spawn.PosX = BitConverter.SingleToUInt32Bits(1.5f);
            spawn.PosY = BitConverter.SingleToUInt32Bits(-2f);
            spawn.ScaleX = spawn.ScaleY = spawn.ScaleZ = BitConverter.SingleToUInt32Bits(1f);
            spawn.DirtyBits = 3 << 10;
            byte[] spawnBytes = new byte[Marshal.SizeOf(typeof(EntityTransformUpdate))];
            GCHandle handle = GCHandle.Alloc(spawnBytes, GCHandleType.Pinned);
            Marshal.StructureToPtr(spawn, handle.AddrOfPinnedObject(), false);
            handle.Free();

            List<byte> properties = new List<byte>();
            ksBitOStream stream = new ksBitOStream(properties);
            stream.WriteEncodedValue(5u);
            stream.WriteEncodedValue(1u);
            stream.WriteEncodedValue(7u);
            MultiTypeSerializer.Serialize(new ksMultiType(42), stream);
            stream.Align();

            // The room RPC's body is the one that the client's writer makes.
            ksStreamBuffer rpc = ksStreamBuffer.Create();
            new PacketWriter().WriteRoomRpc(9, new ksMultiType[] { new ksMultiType(11) }, rpc);
            List<byte> events = new List<byte>();
            stream = new ksBitOStream(events);
            stream.WriteEncodedValue(0u);
            stream.WriteEncodedValue((uint)ServerEventDispatcher.ServerEventKind.RoomRpc);
            stream.Align();
            for (int i = PropertyHeader.HeaderLength; i < rpc.Count; i++)
                events.Add(rpc.Array[i]);

            List<byte> frame = new List<byte>();
            frame.AddRange(BitConverter.GetBytes(1UL));
            frame.AddRange(BitConverter.GetBytes(0UL));
            frame.AddRange(BitConverter.GetBytes(0.02f));
            frame.Add(3);
            Section(frame, EntityData.Section.NewEntities, 1, spawnBytes);
            Section(frame, EntityData.Section.EntityProperties, 1, properties.ToArray());
            Section(frame, EntityData.Section.Events, 1, events.ToArray());
            return Packet(PropertyHeader.PropertyCode.FRAME, frame);
        }

        private static List<byte[]> Reply(ushort code)
        {
            List<byte> body = new List<byte>();
            switch ((PropertyHeader.PropertyCode)code)
            {
                case PropertyHeader.PropertyCode.HANDSHAKE:
                    body.AddRange(BitConverter.GetBytes(2u));
                    body.AddRange(BitConverter.GetBytes(20000u));
                    body.AddRange(new byte[4]);
                    return new List<byte[]> { Packet(PropertyHeader.PropertyCode.HANDSHAKE, body) };
                case PropertyHeader.PropertyCode.VALIDATE_MODEL:
                    body.AddRange(BitConverter.GetBytes(0u));
                    return new List<byte[]> { Packet(PropertyHeader.PropertyCode.VALIDATE_MODEL, body) };
                case PropertyHeader.PropertyCode.VALIDATE_AUTHENTICATION:
                    body.AddRange(BitConverter.GetBytes((uint)ksBaseRoom.ConnectStatus.SUCCESS));
                    body.AddRange(BitConverter.GetBytes(1u));
                    return new List<byte[]> { Packet(PropertyHeader.PropertyCode.VALIDATE_AUTHENTICATION, body), Frame() };
            }
            return new List<byte[]>();
        }

        [Fact]
        public void RoomDecodesHandshakeAndFrameIntoEntityPropertyAndRpc()
        {
            ksRoom room = new ksRoom();
            ksBaseRoom.RegisterConnectionFactory(ksConnection.Protocols.TCP, () => new MemoryConnection { Reply = Reply });
            ksBaseRoom.ConnectStatus status = ksBaseRoom.ConnectStatus.UNKNOWN_ERROR;
            room.OnConnect += (s, custom) => status = s;
            ksMultiType[] rpcArgs = null;
            room.OnRPC[9] += args => rpcArgs = args;
            ksEntity spawned = null;
            room.OnSpawnEntity += entity => spawned = entity;

            room.Connect(null, null, null);
            for (int i = 0; i < 5; i++)
                room.Update(0.02f, 0.02f);

            Assert.Equal(ksBaseRoom.ConnectStatus.SUCCESS, status);
            Assert.Equal(2, room.Time.FramesPerSync);
            Assert.Equal(0.02f, room.Time.ServerUnscaledDelta, 5);
            Assert.NotNull(spawned);
            Assert.Equal(5u, spawned.Id);
            Assert.Equal(1.5f, spawned.Position.X);
            Assert.Equal(-2f, spawned.Position.Y);
            Assert.Equal(42, spawned.Properties[7].Int);
            Assert.Equal(11, rpcArgs[0].Int);

            // A header whose body length is past the limit closes the connection.
            List<byte> tooLong = new List<byte>(BitConverter.GetBytes((ushort)PropertyHeader.PropertyCode.FRAME));
            tooLong.AddRange(BitConverter.GetBytes(uint.MaxValue));
            ksBaseRoom.RegisterConnectionFactory(ksConnection.Protocols.TCP, () => new MemoryConnection { Reply = code => new List<byte[]> { tooLong.ToArray() } });
            room = new ksRoom();
            bool disconnected = false;
            room.OnDisconnect += s => disconnected = true;
            room.Connect(null, null, null);
            room.Update(0.02f, 0.02f);
            Assert.True(disconnected);
        }
    
        [Fact]
        public void KcpDeliversInOrderOverALossyLink()
        {
            KCP receiver = null;
            int sent = 0;
            // Every third datagram from the sender is lost; acks always arrive.
            KCP sender = new KCP(2, (data, length) =>
            {
                if (++sent % 3 != 0)
                    receiver.Input((byte[])data.Clone(), 0, length, true, false);
            });
            receiver = new KCP(2, (data, length) => sender.Input((byte[])data.Clone(), 0, length, true, false));
            sender.NoDelay(1, 10, 2, 1);
            receiver.NoDelay(1, 10, 2, 1);
            // Messages of 1000 bytes go one to a datagram, so losses hit single messages.
            byte[] message = new byte[1000];
            for (int i = 0; i < 20; i++)
            {
                BitConverter.GetBytes(i).CopyTo(message, 0);
                sender.Send(message, 0, message.Length);
            }

            List<int> received = new List<int>();
            byte[] buffer = new byte[2000];
            DateTime end = DateTime.UtcNow.AddSeconds(5);
            while (received.Count < 20 && DateTime.UtcNow < end)
            {
                sender.Update();
                receiver.Update();
                int n;
                while ((n = receiver.Recv(buffer, 0, buffer.Length)) > 0)
                    received.Add(BitConverter.ToInt32(buffer, 0));
                System.Threading.Thread.Sleep(5);
            }
            Assert.Equal(System.Linq.Enumerable.Range(0, 20), received);
        }
    }
}
