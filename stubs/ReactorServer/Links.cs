/*
 * Part of the game-server stand-in (see Program.cs): a client's connection over TCP or over RUDP
 * (KCP over UDP, as the client part's KcpClient speaks it). Network threads cut the incoming
 * bytes into packets (ushort code, uint body length, body) for the host's tick to handle; the
 * tick also keeps here what this client has been sent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using VALSANO.Reactor.Secret;

namespace ReactorServer
{
    public abstract class Link
    {
        public const int HeaderLength = 6;
        private readonly List<byte> m_incoming = new List<byte>();
        internal readonly ConcurrentQueue<KeyValuePair<ushort, byte[]>> Packets = new ConcurrentQueue<KeyValuePair<ushort, byte[]>>();
        public string Address { get; protected set; }
        public string Port { get; protected set; }
        public volatile bool Closed;

        // What this client has been sent, used by the tick thread alone.
        internal ServerPlayer Player;
        /// <summary>Entity id per slot of the client's id pool, 0 once destroyed; slots are never reused.</summary>
        internal readonly List<uint> Slots = new List<uint>();
        internal readonly HashSet<uint> KnownPlayers = new HashSet<uint>();
        internal bool RoomSent;
        internal VALSANO.Reactor.ksVector3 Gravity;
        internal uint EventOrder;

        protected Link(EndPoint remote)
        {
            IPEndPoint endPoint = (IPEndPoint)remote;
            Address = endPoint.Address.ToString();
            Port = endPoint.Port.ToString();
        }

        protected void Receive(byte[] data, int offset, int count)
        {
            for (int i = 0; i < count; i++)
                m_incoming.Add(data[offset + i]);
            while (m_incoming.Count >= HeaderLength)
            {
                byte[] header = m_incoming.GetRange(0, HeaderLength).ToArray();
                int length = (int)BitConverter.ToUInt32(header, 2);
                if (m_incoming.Count < HeaderLength + length)
                    break;
                Packets.Enqueue(new KeyValuePair<ushort, byte[]>(BitConverter.ToUInt16(header, 0), m_incoming.GetRange(HeaderLength, length).ToArray()));
                m_incoming.RemoveRange(0, HeaderLength + length);
            }
        }

        public abstract void Send(byte[] packet);
        /// <summary>Called each tick after the frame is sent.</summary>
        public virtual void Flush() { }
        public abstract void Close();
    }

    public class TcpLink : Link
    {
        private readonly TcpClient m_client;
        private readonly NetworkStream m_stream;

        public TcpLink(TcpClient client) : base(client.Client.RemoteEndPoint)
        {
            m_client = client;
            m_client.NoDelay = true;
            m_stream = client.GetStream();
            new Thread(Read) { IsBackground = true }.Start();
        }

        private void Read()
        {
            byte[] buffer = new byte[8192];
            try
            {
                int count;
                while ((count = m_stream.Read(buffer, 0, buffer.Length)) > 0)
                    Receive(buffer, 0, count);
            }
            catch (Exception) { }
            Closed = true;
        }

        public override void Send(byte[] packet)
        {
            try
            {
                m_stream.Write(packet, 0, packet.Length);
            }
            catch (Exception)
            {
                Closed = true;
            }
        }

        public override void Close()
        {
            Closed = true;
            m_client.Close();
        }
    }

    public class RudpLink : Link
    {
        public const byte Request = 0x03, Accept = 0x05, Reply = 0x07, Reset = 0x09;
        private readonly Socket m_socket;
        private readonly EndPoint m_remote;
        private readonly KCP m_kcp;
        private readonly uint m_session;
        internal readonly uint Conversation;
        private readonly byte[] m_buffer = new byte[65536];

        public RudpLink(Socket socket, EndPoint remote, uint session, uint conversation) : base(remote)
        {
            m_socket = socket;
            m_remote = remote;
            m_session = session;
            Conversation = conversation;
            m_kcp = new KCP(conversation, (data, length) => m_socket.SendTo(data, length, SocketFlags.None, m_remote));
            m_kcp.NoDelay(0, 20, 2, 1);
            m_kcp.SetStreamMode(true);
            Control(Reply, conversation);
        }

        /// <summary>Sends a control packet: a flag byte, the session id and, for the reply, the conversation id.</summary>
        internal void Control(byte flag, uint conversation)
        {
            byte[] packet = new byte[flag == Reply ? 9 : 5];
            packet[0] = flag;
            BitConverter.GetBytes(m_session).CopyTo(packet, 1);
            if (flag == Reply)
                BitConverter.GetBytes(conversation).CopyTo(packet, 5);
            m_socket.SendTo(packet, packet.Length, SocketFlags.None, m_remote);
        }

        /// <summary>Takes a KCP datagram in and passes on the bytes that it completes.</summary>
        internal void Input(byte[] data, int length)
        {
            lock (m_kcp)
            {
                if (m_kcp.Input(data, 0, length, true, false) < 0)
                    return;
                int size;
                while ((size = m_kcp.PeekSize()) > 0 && m_kcp.Recv(m_buffer, 0, m_buffer.Length) == size)
                    Receive(m_buffer, 0, size);
            }
        }

        public override void Send(byte[] packet)
        {
            lock (m_kcp)
                m_kcp.Send(packet, 0, packet.Length);
        }

        public override void Flush()
        {
            lock (m_kcp)
                m_kcp.Update();
        }

        public override void Close()
        {
            if (!Closed)
                Control(Reset, 0);
            Closed = true;
        }
    }
}
