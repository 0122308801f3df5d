/*
 * Runs a client connection over UDP. A handshake of small control packets agrees a session and
 * conversation id, and a KCP instance then carries the reliable byte stream. Connect opens the
 * socket, starts a 10 ms timer and a receive loop. OnReceiveCompleted feeds each datagram to
 * Input, which handles a control packet or pushes data into KCP and serves any pending
 * ReceiveAsync. Tick, on the timer thread, resends handshake packets, sends heartbeats, drives KCP
 * updates and closes after 5 s without accepted input. ReceiveAsync and SendAsync each allow one
 * operation at a time and only while Connected.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Timers;
using VALSANO.Reactor;
using VALSANO.Reactor.Secret;

namespace Codec
{
    class KcpClient
    {
        /// <summary>
        /// Every callback gets the client and a SocketError, which is Success when the operation
        /// worked.
        /// </summary>
        public delegate void ConnectCallback(KcpClient client, SocketError error);
        public delegate void DisconnectCallback(KcpClient client, SocketError error);
        public delegate void ReceiveCallback(KcpClient client, SocketError error);
        public delegate void SendCallback(KcpClient client, SocketError error);

        /// <summary>
        /// Size of the socket receive buffer, so one read takes at most 1500 bytes of a datagram.
        /// </summary>
        private const int BUFFER_SIZE = 1500;

        /// <summary>
        /// Connect starts at Connecting; HandleControlPacket and OnConnected move it on, and
        /// CloseWithError ends at Closed, after which a second close does nothing.
        /// </summary>
        private enum ConnectionState
        {
            Idle,
            Opening,
            Connecting,
            Confirming,
            Connected,
            Closed,
        }

        /// <summary>
        /// SendControl adds these to 0x01, and HandleControlPacket tests bits 0x02 (request), 0x04
        /// (accept) and 0x08 (reset). Disconnect is 6, so it sets both request and accept, is sent
        /// with the conversation id as 9 bytes and matches the request-and-accept branch. Heartbeat
        /// sets none of the tested bits.
        /// </summary>
        private enum ControlFlag
        {
            Request = 2,
            Accept = 4,
            Reset = 8,
            Heartbeat = 16,
            Disconnect = 6,
        }

        public uint ConversationId
        {
            get => m_conversationId;
        }

        /// <summary>
        /// Bytes drained from KCP; the unread part runs from m_streamReadOffset up to
        /// m_streamLength.
        /// </summary>
        private byte[] m_streamBuffer = new byte[65535];
        private Socket m_socket;
        private EndPoint m_remoteEndPoint;
        private ConnectCallback m_connectCallback;
        private byte[] m_socketBuffer;
        private System.Timers.Timer m_timer;
        private bool m_externalSocket;
        private uint m_conversationId;
        private uint m_sessionId;
        private ConnectionState m_state;
        private KCP m_kcp;
        /// <summary>
        /// DateTime ticks are 100 ns, so 50,000,000 ticks is 5 s without accepted input before Tick
        /// closes with TimedOut.
        /// </summary>
        private long m_timeoutTicks = 50000000;
        private long m_timeoutAt;
        /// <summary>
        /// 10,000,000 ticks is 1 s of send silence before a heartbeat goes out.
        /// </summary>
        private long m_heartbeatTicks = 10000000;
        private long m_heartbeatAt;
        /// <summary>
        /// 2,000,000 ticks is 0.2 s between resent handshake packets.
        /// </summary>
        private long m_controlRetryTicks = 2000000;
        private long m_controlRetryAt;
        private int m_streamReadOffset;
        private int m_streamLength;
        /// <summary>
        /// KCP time returned by Check at which Tick next calls Update; 0 forces the first call.
        /// </summary>
        private uint m_nextUpdate;
        private byte[] m_receiveBuffer;
        private int m_receiveOffset;
        private int m_receiveSize;
        private int m_received;
        private ReceiveCallback m_receiveCallback;
        private byte[] m_sendBuffer;
        private int m_sendOffset;
        private int m_sendSize;
        private SendCallback m_sendCallback;

        public bool IsConnected
        {
            get => m_state == ConnectionState.Connected;
        }

        public bool IsConnecting
        {
            get => m_state == ConnectionState.Connecting || m_state == ConnectionState.Confirming;
        }

        public EndPoint RemoteEndPoint
        {
            get => m_remoteEndPoint;
        }

        /// <summary>
        /// The timer is created but not started; Connect enables it.
        /// </summary>
        public KcpClient()
        {
            CreateTimer();
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread every 10 ms, so Tick runs
        /// alongside socket callbacks.
        /// </summary>
        private void CreateTimer()
        {
            m_timer = new System.Timers.Timer();
            m_timer.Interval = 10;
            m_timer.AutoReset = true;
            m_timer.Elapsed += OnTimerElapsed;
        }

        public void Connect(EndPoint remoteEndPoint, ConnectCallback callback)
        {
            if (callback == null) throw new ArgumentNullException("connectCallback cannot be null.");
            // A second Connect while a socket exists reports IsConnected and leaves the current
            // connection as it is, even one still connecting.
            if (m_socket != null)
            {
                callback(this, SocketError.IsConnected);
                return;
            }
            m_remoteEndPoint = remoteEndPoint;
            m_socket = new Socket(m_remoteEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            // Clearing IPv6Only makes the socket dual-mode, so an IPv4-mapped IPv6 endpoint works
            // too.
            if (m_remoteEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
                m_socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, 0);
            m_socket.Connect(m_remoteEndPoint);
            m_state = ConnectionState.Connecting;
            // Random.Next excludes its upper bound, so the id is 1 to int.MaxValue - 1 and never
            // 0; HandleControlPacket only adopts a peer's id while it is 0.
            m_sessionId = (uint)new Random().Next(1, int.MaxValue);
            m_timeoutAt = System.DateTime.Now.Ticks + m_timeoutTicks;
            m_socketBuffer = new byte[BUFFER_SIZE];
            if (m_timer == null)
                CreateTimer();
            // No request is sent here; m_controlRetryAt starts at 0, so the first Tick sends it.
            m_timer.Enabled = true;
            m_connectCallback = callback;
            // The receive loop starts only after the callback is stored, so a reply can't be
            // handled before m_connectCallback is set.
            BeginReceive();
        }

        /// <summary>
        /// Only one receive may be pending; it completes once exactly size bytes are copied, possibly
        /// across several Input calls.
        /// </summary>
        public void ReceiveAsync(byte[] buffer, int offset, int size, ReceiveCallback callback)
        {
            if (m_state != ConnectionState.Connected)
            {
                callback(this, SocketError.NotConnected);
            }
            else
            {
                if (!IsReceiving)
                {
                    m_receiveBuffer = buffer;
                    m_receiveOffset = offset;
                    m_receiveSize = size;
                    m_received = 0;
                    m_receiveCallback = callback;

                    // Tries to finish at once from bytes already buffered; otherwise the request
                    // waits for Input to bring more. The callback may run while the lock is held.
                    lock (m_kcp)
                    {
                        ProcessReceive();
                    }
                }
                else if (callback != null)
                {
                    callback(this, SocketError.AlreadyInProgress);
                }
            }
        }

        /// <summary>
        /// Completes within the call: Success once KCP accepts the bytes and is flushed,
        /// MessageSize when KCP.Send returns a negative value; it doesn't wait for the peer to
        /// acknowledge.
        /// </summary>
        public void SendAsync(byte[] buffer, int offset, int size, SendCallback callback)
        {
            if (m_state != ConnectionState.Connected)
            {
                callback(this, SocketError.NotConnected);
            }
            else
            {
                if (!IsSending)
                {
                    m_sendBuffer = buffer;
                    m_sendOffset = offset;
                    m_sendSize = size;
                    m_sendCallback = callback;

                    lock (m_kcp)
                    {
                        ProcessSend();
                    }
                }
                else if (callback != null)
                {
                    callback(this, SocketError.AlreadyInProgress);
                }
            }
        }

        /// <summary>
        /// State turns Closed first, so calls that re-enter from the callbacks below return at
        /// once.
        /// </summary>
        public void CloseWithError(SocketError error)
        {
            if (m_state != ConnectionState.Closed)
            {
                m_state = ConnectionState.Closed;
                // Reset goes out before m_socket is cleared, since SendRaw sends nothing once it
                // is null.
                SendControl(ControlFlag.Reset);
                m_timer.Enabled = false;
                m_timer.Close();
                m_timer = null;
                // An external socket is left open; only the reference is dropped.
                if (!m_externalSocket)
                {
                    m_socket.Close();
                }

                m_socket = null;
                m_kcp = null;
                // Pending send and receive get the same error before the connect callback does.
                CompleteSend(error);
                CompleteReceive(error);
                // A connect that ends here hands its error to the pending connect callback once.
                ConnectCallback callback = m_connectCallback;
                m_connectCallback = null;
                if (callback != null)
                {
                    callback(this, error);
                }
            }
        }

        /// <summary>
        /// Bit 0 of the first byte splits control packets from KCP data. Only a control packet
        /// HandleControlPacket accepts, or KCP input returning 0 or more, pushes the timeout
        /// forward.
        /// </summary>
        internal void Input(byte[] data, int offset, int size)
        {
            if (IsControlPacket(data, offset, size))
            {
                if (HandleControlPacket(data, offset, size))
                {
                    m_timeoutAt = System.DateTime.Now.Ticks + m_timeoutTicks;
                }
            }
            else if (m_kcp != null)
            {
                // Data arriving before OnConnected creates m_kcp is dropped. The lock keeps KCP
                // input from running alongside Tick's Update or the async calls.
                lock (m_kcp)
                {
                    int r = m_kcp.Input(data, offset, size, true, false);
                    if (r >= 0)
                    {
                        m_timeoutAt = System.DateTime.Now.Ticks + m_timeoutTicks;
                        // New data may finish a pending ReceiveAsync, whose callback runs inside
                        // this lock.
                        ProcessReceive();
                    }
                    else
                    {
                        ksLog.Error("KCP.Input error " + r);
                    }
                }
            }
        }

        private bool IsReceiving
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_receiveBuffer != null;
        }

        /// <summary>
        /// Pending state is cleared before calling back, so the callback can start the next
        /// ReceiveAsync.
        /// </summary>
        private void CompleteReceive(SocketError error)
        {
            m_receiveBuffer = null;
            m_receiveSize = 0;
            m_received = 0;
            ReceiveCallback callback = m_receiveCallback;
            m_receiveCallback = null;
            if (callback != null)
            {
                callback(this, error);
            }
        }

        /// <summary>
        /// Moves KCP data into m_streamBuffer and copies from there into the pending receive
        /// buffer; a receive can be filled across several calls as data arrives.
        /// </summary>
        private void ProcessReceive()
        {
            if (m_kcp != null)
            {
                // Refills only after all buffered bytes have been handed out.
                if (m_streamLength == 0)
                {
                    m_streamReadOffset = 0;
                    while (true)
                    {
                        int n = m_kcp.PeekSize();
                        // Stops when KCP has no complete message or it would not fit: with 65,000
                        // bytes buffered, a 600-byte message gives 65,600 ≥ 65,535, so it waits
                        // for the next refill.
                        if (n <= 0 || m_streamLength + n >= m_streamBuffer.Length) break;
                        n = m_kcp.Recv(m_streamBuffer, m_streamLength, n);
                        if (n <= 0)
                        {
                            ksLog.Error("KCP recevice error " + n);
                            break;
                        }
                        m_streamLength += n;
                    }
                }
                if (IsReceiving)
                {
                    // Example: a 10-byte request with 4 unread bytes copies 4; the stream is then
                    // empty, so the recursive call refills and copies up to 6 more.
                    int c = System.Math.Min(m_receiveSize - m_received, m_streamLength - m_streamReadOffset);
                    if (c > 0)
                    {
                        Buffer.BlockCopy(m_streamBuffer, m_streamReadOffset, m_receiveBuffer, m_receiveOffset + m_received, c);
                        m_received += c;
                        m_streamReadOffset += c;
                        if (m_receiveSize == m_received)
                        {
                            CompleteReceive(SocketError.Success);
                        }
                        if (m_streamReadOffset == m_streamLength)
                        {
                            m_streamLength = 0;
                            m_streamReadOffset = 0;
                            // A refill only matters if a receive still waits, either the
                            // unfinished one or one the completion callback started.
                            if (IsReceiving)
                            {
                                ProcessReceive();
                            }
                        }
                    }
                }
            }
        }

        private bool IsSending
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_sendBuffer != null;
        }

        /// <summary>
        /// Cleared before the callback so it can issue the next SendAsync.
        /// </summary>
        private void CompleteSend(SocketError error)
        {
            m_sendBuffer = null;
            m_sendSize = 0;
            SendCallback callback = m_sendCallback;
            m_sendCallback = null;
            if (callback != null) callback(this, error);
        }

        private void ProcessSend()
        {
            if (m_kcp != null)
            {
                if (m_kcp.Send(m_sendBuffer, m_sendOffset, m_sendSize) < 0)
                {
                    CompleteSend(SocketError.MessageSize);
                }
                else
                {
                    m_kcp.Flush(false);
                    CompleteSend(SocketError.Success);
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool IsControlPacket(byte[] data, int offset, int size)
        {
            // Only the first byte is read; SendControl always sets this bit through the 0x01 it
            // adds.
            return (data[offset] & 0x01) == 0x01;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool HandleControlPacket(byte[] data, int offset, int size)
        {
            if (size < 5)
            {
                return false;
            }
            bool request = (data[offset] & (0x02)) != 0;
            bool accept = (data[offset] & (0x04)) != 0;
            bool reset = (data[offset] & (0x08)) != 0;
            var sessionId = BitConverter.ToUInt32(data, offset + 1);
            if (m_sessionId == 0)
            {
                m_sessionId = sessionId;
            }
            if (sessionId != m_sessionId)
            {
                return false;
            }
            // Reset is checked before every other flag and closes with ConnectionReset.
            if (reset)
            {
                CloseWithError(SocketError.ConnectionReset);
                return true;
            }
            if (request && !accept)
            {
                if (m_state == ConnectionState.Opening)
                {
                    m_state = ConnectionState.Confirming;
                }
                return true;
            }
            // The conversation id is read only while Connecting, but Accept is answered for every
            // such packet, so a repeated server packet still gets a reply once connected.
            if (request && accept && size == 9)
            {
                if (m_state == ConnectionState.Connecting)
                {
                    m_conversationId = BitConverter.ToUInt32(data, offset + 5);
                    OnConnected();
                }
                SendControl(ControlFlag.Accept);
                return true;
            }
            if (!request && accept)
            {
                if (m_state == ConnectionState.Confirming)
                {
                    OnConnected();
                }
                return true;
            }
            // Other flag combinations, such as a heartbeat with first byte 0x11, are accepted and
            // only refresh the timeout.
            return true;
        }

        /// <summary>
        /// Runs once: a non-null m_kcp marks a finished handshake. KCP gets the agreed conversation
        /// id and SendRaw as its output, and the connect callback runs on the receiving thread.
        /// </summary>
        private void OnConnected()
        {
            if (m_kcp == null)
            {
                m_state = ConnectionState.Connected;
                m_kcp = new KCP(m_conversationId, SendRaw);
                m_kcp.NoDelay(0, 20, 2, 1);
                m_kcp.SetStreamMode(true);
                if (m_connectCallback != null)
                {
                    m_connectCallback(this, SocketError.Success);
                    m_connectCallback = null;
                }
            }
        }

        /// <summary>
        /// Timeout is checked first, and closing returns at once so nothing else is sent.
        /// </summary>
        private void Tick()
        {
            if (m_socket != null)
            {
                long now = System.DateTime.Now.Ticks;
                if (m_timeoutAt <= now)
                {
                    CloseWithError(SocketError.TimedOut);
                    return;
                }
                // Each SendControl pushes m_controlRetryAt forward, so handshake packets repeat
                // every 0.2 s until the state changes.
                if (m_state == ConnectionState.Connecting && m_controlRetryAt < now)
                {
                    SendControl(ControlFlag.Request);
                }
                if (m_state == ConnectionState.Confirming && m_controlRetryAt < now)
                {
                    SendControl(ControlFlag.Disconnect);
                }
                if (m_state == ConnectionState.Connected)
                {
                    // SendRaw pushes m_heartbeatAt forward on every send, KCP output included, so
                    // a heartbeat goes out only after 1 s with nothing sent.
                    if (m_heartbeatAt <= now)
                    {
                        SendControl(ControlFlag.Heartbeat);
                    }
                    if (m_kcp != null)
                    {
                        lock (m_kcp)
                        {
                            // Update runs only when KCP's clock reaches the time Check gave.
                            if (m_nextUpdate == 0 || m_nextUpdate <= m_kcp.CurrentMS)
                            {
                                m_kcp.Update();
                                m_nextUpdate = m_kcp.Check();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the flag byte 0x01 + flag and the session id low byte first, 5 bytes in all;
        /// Disconnect adds the conversation id for 9. Example: Request gives a first byte of 0x03.
        /// </summary>
        private void SendControl(ControlFlag flag)
        {
            byte[] packet = new byte[9];
            int length = 5;
            packet[0] = (byte)(0x01 + (int)flag);
            packet[1] = (byte)m_sessionId;
            packet[2] = (byte)(m_sessionId >> 8);
            packet[3] = (byte)(m_sessionId >> 16);
            packet[4] = (byte)(m_sessionId >> 24);
            if (flag == ControlFlag.Disconnect)
            {
                length = 9;
                packet[5] = (byte)m_conversationId;
                packet[6] = (byte)(m_conversationId >> 8);
                packet[7] = (byte)(m_conversationId >> 16);
                packet[8] = (byte)(m_conversationId >> 24);
            }
            // Every control send, not only a resend, restarts the 0.2 s retry wait.
            m_controlRetryAt = System.DateTime.Now.Ticks + m_controlRetryTicks;
            SendRaw(packet, length);
        }

        private void BeginReceive()
        {
            // A new SocketAsyncEventArgs per read shares m_socketBuffer; when ReceiveAsync returns
            // false it finished synchronously and Completed isn't raised, so the handler is called
            // directly.
            SocketAsyncEventArgs args = new SocketAsyncEventArgs();
            args.SetBuffer(m_socketBuffer, 0, m_socketBuffer.Length);
            args.Completed += OnReceiveCompleted;
            if (!m_socket.ReceiveAsync(args))
            {
                OnReceiveCompleted(m_socket, args);
            }
        }

        private void OnReceiveCompleted(object sender, SocketAsyncEventArgs e)
        {
            if (e.SocketError != SocketError.Success)
            {
                CloseWithError(e.SocketError);
                return;
            }
            Input(e.Buffer, 0, e.BytesTransferred);
            // Input may have closed the client, for example on a reset, which clears m_socket and
            // ends the loop.
            if (m_socket != null)
            {
                BeginReceive();
            }
        }

        /// <summary>
        /// Used for control packets and as KCP's output; after close it only moves the heartbeat
        /// deadline.
        /// </summary>
        private void SendRaw(byte[] data, int length)
        {
            m_heartbeatAt = System.DateTime.Now.Ticks + m_heartbeatTicks;
            if (m_socket != null)
            {
                m_socket.SendTo(data, length, SocketFlags.None, m_remoteEndPoint);
            }
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            Tick();
        }
    }
}
