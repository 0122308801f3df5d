using System;
using System.Collections.Generic;

namespace VALSANO.Reactor.Secret
{
    /// <summary>
    /// Reliable, ordered delivery (ARQ) over an unreliable datagram output. Each segment carries
    /// the conversation id, a command, its fragment index, the free receive window, a timestamp,
    /// a sequence number, the first unacknowledged sequence number and its data length, all
    /// little-endian. Unacknowledged segments are resent when their timeout passes or when later
    /// segments were acknowledged often enough (fast resend). In stream mode, sends are joined
    /// into full segments and received data has no message boundaries.
    /// </summary>
    public class KCP
    {
        private const int HEADER = 24;
        private const byte CMD_PUSH = 81;
        private const byte CMD_ACK = 82;
        private const uint RTO_MIN = 30;
        private const uint RTO_MAX = 60000;
        private const int MAX_FRAGMENTS = 255;

        private class Segment
        {
            public byte frg;
            public uint ts, sn, resendAt, rto, fastAck, sends;
            public byte[] data;
            public int length;
        }

        private readonly uint m_conv;
        private readonly Action<byte[], int> m_output;
        private readonly DateTime m_start = DateTime.UtcNow;
        private int m_mtu = 1400;
        private int m_mss = 1400 - HEADER;
        private uint m_sndUna, m_sndNext, m_rcvNext;
        private uint m_sndWnd = 128, m_rcvWnd = 128, m_remoteWnd = 128;
        private uint m_interval = 100, m_rto = 200, m_srtt, m_rttVar;
        private int m_fastResend;
        private bool m_noDelay, m_noCongestion, m_stream, m_updated;
        private uint m_nextFlush;
        private readonly List<Segment> m_sndQueue = new List<Segment>();
        private readonly List<Segment> m_sndBuf = new List<Segment>();
        private readonly SortedList<uint, Segment> m_rcvBuf = new SortedList<uint, Segment>();
        private readonly List<Segment> m_rcvQueue = new List<Segment>();
        private readonly List<uint[]> m_acks = new List<uint[]>();
        private readonly byte[] m_buffer;

        public KCP(uint conv, Action<byte[], int> output)
        {
            m_conv = conv;
            m_output = output;
            m_buffer = new byte[(m_mtu + HEADER) * 3];
        }

        /// <summary>Milliseconds since this object was made.</summary>
        public uint CurrentMS
        {
            get { return (uint)(DateTime.UtcNow - m_start).TotalMilliseconds; }
        }

        public void NoDelay(int nodelay, int interval, int resend, int nc)
        {
            m_noDelay = nodelay > 0;
            m_interval = (uint)Math.Max(10, Math.Min(5000, interval));
            m_fastResend = resend;
            m_noCongestion = nc > 0;
        }

        public void SetStreamMode(bool enabled)
        {
            m_stream = enabled;
        }

        /// <summary>Queues data to send. Returns 0, or a negative value if it is too large.</summary>
        public int Send(byte[] data, int offset, int length)
        {
            if (length <= 0)
                return -1;
            if (m_stream && m_sndQueue.Count > 0)
            {
                Segment last = m_sndQueue[m_sndQueue.Count - 1];
                int room = m_mss - last.length;
                if (room > 0)
                {
                    int n = Math.Min(room, length);
                    Buffer.BlockCopy(data, offset, last.data, last.length, n);
                    last.length += n;
                    offset += n;
                    length -= n;
                }
            }
            if (length <= 0)
                return 0;
            int count = (length + m_mss - 1) / m_mss;
            if (!m_stream && count > MAX_FRAGMENTS)
                return -2;
            for (int i = 0; i < count; ++i)
            {
                int n = Math.Min(m_mss, length);
                Segment seg = new Segment { data = new byte[m_mss], length = n };
                Buffer.BlockCopy(data, offset, seg.data, 0, n);
                seg.frg = m_stream ? (byte)0 : (byte)(count - i - 1);
                m_sndQueue.Add(seg);
                offset += n;
                length -= n;
            }
            return 0;
        }

        /// <summary>Size of the next whole message that Recv can return, or -1 if none.</summary>
        public int PeekSize()
        {
            if (m_rcvQueue.Count == 0)
                return -1;
            if (m_rcvQueue[0].frg == 0)
                return m_rcvQueue[0].length;
            if (m_rcvQueue.Count < m_rcvQueue[0].frg + 1)
                return -1;
            int size = 0;
            foreach (Segment seg in m_rcvQueue)
            {
                size += seg.length;
                if (seg.frg == 0)
                    break;
            }
            return size;
        }

        /// <summary>Copies the next whole message into the buffer and returns its size.</summary>
        public int Recv(byte[] buffer, int offset, int length)
        {
            int size = PeekSize();
            if (size < 0)
                return -1;
            if (size > length)
                return -3;
            int read = 0;
            while (m_rcvQueue.Count > 0)
            {
                Segment seg = m_rcvQueue[0];
                m_rcvQueue.RemoveAt(0);
                Buffer.BlockCopy(seg.data, 0, buffer, offset + read, seg.length);
                read += seg.length;
                if (seg.frg == 0)
                    break;
            }
            MoveReceived();
            return read;
        }

        /// <summary>
        /// Takes in one datagram from the peer. Returns 0, or a negative value for data that is
        /// not a whole segment of this conversation.
        /// </summary>
        public int Input(byte[] data, int offset, int size, bool regular, bool ackNoDelay)
        {
            if (size < HEADER)
                return -1;
            uint now = CurrentMS;
            bool acked = false;
            uint maxAck = 0;
            while (size >= HEADER)
            {
                if (ReadUInt(data, offset) != m_conv)
                    return -1;
                byte cmd = data[offset + 4];
                byte frg = data[offset + 5];
                uint wnd = (uint)(data[offset + 6] | data[offset + 7] << 8);
                uint ts = ReadUInt(data, offset + 8);
                uint sn = ReadUInt(data, offset + 12);
                uint una = ReadUInt(data, offset + 16);
                int len = (int)ReadUInt(data, offset + 20);
                offset += HEADER;
                size -= HEADER;
                if (len < 0 || len > size || (cmd != CMD_PUSH && cmd != CMD_ACK))
                    return -2;
                m_remoteWnd = wnd;
                m_sndBuf.RemoveAll(s => (int)(s.sn - una) < 0);
                if (cmd == CMD_ACK)
                {
                    if ((int)(now - ts) >= 0)
                        UpdateRto(now - ts);
                    m_sndBuf.RemoveAll(s => s.sn == sn);
                    if (!acked || (int)(sn - maxAck) > 0)
                        maxAck = sn;
                    acked = true;
                }
                else
                {
                    if ((int)(sn - (m_rcvNext + m_rcvWnd)) < 0)
                    {
                        m_acks.Add(new uint[] { sn, ts });
                        if ((int)(sn - m_rcvNext) >= 0 && !m_rcvBuf.ContainsKey(sn))
                        {
                            Segment seg = new Segment { frg = frg, sn = sn, data = new byte[len], length = len };
                            Buffer.BlockCopy(data, offset, seg.data, 0, len);
                            m_rcvBuf.Add(sn, seg);
                        }
                        MoveReceived();
                    }
                }
                offset += len;
                size -= len;
            }
            UpdateUna();
            if (acked)
            {
                foreach (Segment seg in m_sndBuf)
                {
                    if ((int)(seg.sn - maxAck) < 0)
                        ++seg.fastAck;
                }
            }
            if (ackNoDelay && m_acks.Count > 0)
                Flush(true);
            return 0;
        }

        /// <summary>Calls Flush each interval; call it often.</summary>
        public void Update()
        {
            uint now = CurrentMS;
            if (!m_updated || (int)(now - m_nextFlush) >= 0)
            {
                m_updated = true;
                m_nextFlush = now + m_interval;
                Flush(false);
            }
        }

        /// <summary>When Update next has work to do, in CurrentMS time.</summary>
        public uint Check()
        {
            uint now = CurrentMS;
            if (!m_updated)
                return now;
            uint next = m_nextFlush;
            foreach (Segment seg in m_sndBuf)
            {
                if ((int)(seg.resendAt - next) < 0)
                    next = seg.resendAt;
            }
            return (int)(next - now) < 0 ? now : next;
        }

        /// <summary>
        /// Sends pending acks and, unless ackOnly, moves queued data into the send window and
        /// sends new, timed-out and fast-resend segments.
        /// </summary>
        public void Flush(bool ackOnly)
        {
            uint now = CurrentMS;
            int pos = 0;
            foreach (uint[] ack in m_acks)
                pos = Write(pos, CMD_ACK, 0, ack[1], ack[0], null, 0);
            m_acks.Clear();
            if (!ackOnly)
            {
                uint wnd = m_noCongestion ? Math.Min(m_sndWnd, m_remoteWnd) : Math.Min(m_sndWnd, Math.Max(1, m_remoteWnd));
                while (m_sndQueue.Count > 0 && (int)(m_sndNext - (m_sndUna + wnd)) < 0)
                {
                    Segment seg = m_sndQueue[0];
                    m_sndQueue.RemoveAt(0);
                    seg.sn = m_sndNext++;
                    seg.rto = m_rto;
                    seg.resendAt = now;
                    m_sndBuf.Add(seg);
                }
                foreach (Segment seg in m_sndBuf)
                {
                    bool send = seg.sends == 0 || (int)(now - seg.resendAt) >= 0;
                    if (!send && m_fastResend > 0 && seg.fastAck >= m_fastResend)
                        send = true;
                    if (!send)
                        continue;
                    if (seg.sends > 0)
                        seg.rto = m_noDelay ? seg.rto + seg.rto / 2 : seg.rto * 2;
                    seg.rto = Math.Min(seg.rto, RTO_MAX);
                    seg.sends++;
                    seg.fastAck = 0;
                    seg.ts = now;
                    seg.resendAt = now + seg.rto;
                    pos = Write(pos, CMD_PUSH, seg.frg, seg.ts, seg.sn, seg.data, seg.length);
                }
            }
            if (pos > 0)
                m_output(m_buffer, pos);
        }

        private int Write(int pos, byte cmd, byte frg, uint ts, uint sn, byte[] data, int length)
        {
            if (pos + HEADER + length > m_mtu && pos > 0)
            {
                m_output(m_buffer, pos);
                pos = 0;
            }
            uint wnd = (uint)Math.Max(0, (int)m_rcvWnd - m_rcvQueue.Count);
            WriteUInt(pos, m_conv);
            m_buffer[pos + 4] = cmd;
            m_buffer[pos + 5] = frg;
            m_buffer[pos + 6] = (byte)wnd;
            m_buffer[pos + 7] = (byte)(wnd >> 8);
            WriteUInt(pos + 8, ts);
            WriteUInt(pos + 12, sn);
            WriteUInt(pos + 16, m_rcvNext);
            WriteUInt(pos + 20, (uint)length);
            if (length > 0)
                Buffer.BlockCopy(data, 0, m_buffer, pos + HEADER, length);
            return pos + HEADER + length;
        }

        private void MoveReceived()
        {
            while (m_rcvBuf.Count > 0 && m_rcvBuf.Keys[0] == m_rcvNext && m_rcvQueue.Count < m_rcvWnd)
            {
                m_rcvQueue.Add(m_rcvBuf.Values[0]);
                m_rcvBuf.RemoveAt(0);
                ++m_rcvNext;
            }
            while (m_rcvBuf.Count > 0 && (int)(m_rcvBuf.Keys[0] - m_rcvNext) < 0)
                m_rcvBuf.RemoveAt(0);
        }

        private void UpdateUna()
        {
            m_sndUna = m_sndBuf.Count > 0 ? m_sndBuf[0].sn : m_sndNext;
        }

        private void UpdateRto(uint rtt)
        {
            if (m_srtt == 0)
            {
                m_srtt = rtt;
                m_rttVar = rtt / 2;
            }
            else
            {
                uint delta = rtt > m_srtt ? rtt - m_srtt : m_srtt - rtt;
                m_rttVar = (3 * m_rttVar + delta) / 4;
                m_srtt = Math.Max(1, (7 * m_srtt + rtt) / 8);
            }
            m_rto = Math.Max(RTO_MIN, Math.Min(RTO_MAX, m_srtt + Math.Max(m_interval, 4 * m_rttVar)));
        }

        private static uint ReadUInt(byte[] data, int offset)
        {
            return (uint)(data[offset] | data[offset + 1] << 8 | data[offset + 2] << 16 | data[offset + 3] << 24);
        }

        private void WriteUInt(int offset, uint value)
        {
            m_buffer[offset] = (byte)value;
            m_buffer[offset + 1] = (byte)(value >> 8);
            m_buffer[offset + 2] = (byte)(value >> 16);
            m_buffer[offset + 3] = (byte)(value >> 24);
        }
    }
}
