/*
 * Defines the abstract contract for a client network connection, which concrete transports
 * implement. Callers connect to a host and port and get the result through a ConnectHandler
 * callback carrying a SocketError. They then read and write stream buffer segments, each
 * asynchronously with an IOHandler callback. The nested ConnectOperation and IOOperation classes
 * let subclasses keep a pending request's callback and caller state together. IOOperation also
 * tracks how much of its segment is done. Disconnects are reported through the OnDisconnect event.
 */
using System;
using System.Net.Sockets;
using VALSANO.Reactor;

namespace VALSANO.Reactor.Client
{
    public abstract class ksConnection
    {
        public enum Protocols
        {
            TCP = 0,
            WEBSOCKETS = 1,
            RUDP = 2,
            DIRECT = 3
        }

        /// <summary>
        /// Lets code create connections without naming the concrete transport type.
        /// </summary>
        public delegate ksConnection Factory();

        protected string m_host;
        protected ushort m_port;

        public abstract event DisconnectHandler OnDisconnect;
        /// <summary>
        /// For example, host "localhost" and port 8000 give "localhost:8000". Before a subclass
        /// sets the fields, a null host concatenates as empty, giving ":0".
        /// </summary>
        public string Address { get { return m_host + ":" + m_port; } }

        public abstract void Connect(string host, ushort port, ConnectHandler callback, object asyncState = null);

        public abstract void Disconnect(bool immediate);

        protected class ConnectOperation
        {
            /// <summary>
            /// Holds the callback and optional state given to Connect until the subclass reports
            /// the result.
            /// </summary>
            public ConnectHandler Callback;
            public object AsyncState;

            public ConnectOperation(ConnectHandler callback, object asyncState)
            {
                Callback = callback;
                AsyncState = asyncState;
            }
        }

        public delegate void ConnectHandler(ksConnection connection, SocketError error, object asyncState = null);

        public delegate void DisconnectHandler(ksConnection connection, SocketError error);

        public abstract ksFrameInfo ReadProgress { get; }

        public abstract ksFrameInfo WriteProgress { get; }

        public abstract bool IsConnected { get; }

        public abstract void Read(ksStreamBuffer.Segment segment, IOHandler callback, object asyncState = null);

        public abstract void Write(ksStreamBuffer.Segment segment, IOHandler callback, object asyncState = null);

        protected class IOOperation
        {
            /// <summary>
            /// Records whether this operation is a send or a receive, using the socket library's
            /// operation enum.
            /// </summary>
            public SocketAsyncOperation Type;
            public ksStreamBuffer.Segment Segment;
            public ksConnection.IOHandler Callback;
            public object AsyncState;

            /// <summary>
            /// Total is fixed at construction from the segment's Count. Processed starts at zero.
            /// </summary>
            public int Total;
            public int Processed;

            public IOOperation(SocketAsyncOperation type, ksStreamBuffer.Segment segment, ksConnection.IOHandler callback, object asyncState = null)
            {
                Type = type;
                Segment = segment;
                Callback = callback;
                AsyncState = asyncState;

                Total = segment.Count;
                Processed = 0;
            }
        }

        public delegate void IOHandler(ksConnection connection, ksStreamBuffer.Segment segment, SocketError error, object asyncState = null);
    }
}
