/*
 * Sends and receives byte segments over a KcpClient session, with at most one receive and one send
 * running at a time. Read and Write queue an IOOperation and start it only when the queue was
 * empty. Each completion handler calls the caller's callback, removes the finished operation and
 * starts the next one, so the head of each queue is always the operation in flight. Connect
 * resolves the host and reports the session's connect result to the caller's callback, and
 * IsConnected gates all later I/O. Disconnect either closes at once or waits for queued writes to
 * finish, and closing fails every pending operation with the error.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Codec;

namespace VALSANO.Reactor.Client {
    /// <summary>
    /// Provides a reliable UDP connection between the client and server.
    /// </summary>
    public class ksRUDPConnection : ksConnection {
        public override event DisconnectHandler OnDisconnect;

        public override bool IsConnected { get { return m_connected; } }

        /// <summary>
        /// Reports the head read operation, which is the one in flight; (0, 0) means no read is
        /// queued.
        /// </summary>
        public override ksFrameInfo ReadProgress {
            get {
                try {
                    m_readQueueLock.EnterReadLock();

                    if (m_readQueue.Count > 0) {
                        IOOperation op = m_readQueue.Peek();
                        return new ksFrameInfo(op.Total, op.Processed);
                    }

                    return new ksFrameInfo(0, 0);
                } finally {
                    m_readQueueLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Reports the head write operation, which is the one being sent; (0, 0) means no write is
        /// queued.
        /// </summary>
        public override ksFrameInfo WriteProgress {
            get {
                lock (m_writeQueue) {
                    try {
                        m_writeQueueLock.EnterReadLock();

                        if (m_writeQueue.Count > 0) {
                            IOOperation op = m_writeQueue.Peek();
                            return new ksFrameInfo(op.Total, op.Processed);
                        }

                        return new ksFrameInfo(0, 0);
                    } finally {
                        m_writeQueueLock.ExitReadLock();
                    }
                }
            }
        }

        // Connection
        private KcpClient m_session;
        /// <summary>
        /// Set only from the connect result and cleared by the private Disconnect; Read and Write
        /// check it before anything else.
        /// </summary>
        private bool m_connected;
        /// <summary>
        /// While true, new reads and writes are refused with SocketError.Disconnecting, and
        /// finishing the last queued write closes the connection.
        /// </summary>
        private bool m_disconnecting;
        /// <summary>
        /// Held only between Connect and HandleAsyncConnect, then cleared so the connect callback
        /// runs once.
        /// </summary>
        private ConnectHandler m_connectCallback;
        private object m_connectState;

        // Queues
        private ReaderWriterLockSlim m_readQueueLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// Recursive locking is needed because the completion handlers call user callbacks and
        /// Disconnect while holding a queue's write lock, and those calls can take the same lock
        /// again on the same thread.
        /// </summary>
        private ReaderWriterLockSlim m_writeQueueLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        private Queue<IOOperation> m_readQueue = new Queue<IOOperation>();
        private Queue<IOOperation> m_writeQueue = new Queue<IOOperation>();

        // Operations
        private IOOperation m_readOp;
        /// <summary>
        /// The operation whose send or receive the session is running; each handler takes it and
        /// clears it before looking at the result.
        /// </summary>
        private IOOperation m_writeOp;

        public ksRUDPConnection() {
            m_session = new KcpClient();
        }

        public override void Connect(string host, ushort port, ConnectHandler callback, object asyncState = null) {
            if (callback == null) {
                throw new ArgumentNullException("Connection callback cannot be null");
            }

            m_host = host;
            m_port = port;

            // Resolves synchronously, so Connect blocks the caller until the lookup returns.
            IPHostEntry hostEntry = Dns.GetHostEntry(host);

            if (hostEntry == null || hostEntry.AddressList == null) {
                callback(null, SocketError.HostNotFound, asyncState);
                return;
            }

            IPAddress addr = IPAddress.None;

            // Assumes the IPAddress is in the address list
            for (int i = 0; i < hostEntry.AddressList.Length; i++) {
                // Keeps the last IPv4 or IPv6 entry, so with two matches the later one is used;
                // with none, addr stays IPAddress.None and the host is reported not found.
                if (hostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork ||
                    hostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetworkV6) {
                    addr = hostEntry.AddressList[i];
                }
            }

            if (addr == IPAddress.None) {
                callback(null, SocketError.HostNotFound, asyncState);
                return;
            }

            m_connectState = asyncState;
            m_connectCallback = callback;
            // The caller's callback is stored and run later from HandleAsyncConnect, not from this
            // method.
            m_session.Connect(new IPEndPoint(addr, port), HandleAsyncConnect);
        }

        private void HandleAsyncConnect(KcpClient session, SocketError result) {
            // Any result other than Success leaves the connection marked closed, so later reads
            // and writes fail with NotConnected.
            m_connected = result == SocketError.Success;

            if (m_connectCallback != null) {
                m_connectCallback(this, result, m_connectState);
            }

            m_connectCallback = null;
            m_connectState = null;
        }

        public override void Disconnect(bool immediate) {
            // Set first so that later Read and Write calls are refused while the remaining writes
            // finish.
            m_disconnecting = true;

            try {
                m_writeQueueLock.EnterUpgradeableReadLock();
                // An empty write queue leaves nothing to send, so a graceful disconnect becomes
                // immediate; otherwise HandleAsyncWrite closes the connection after the last
                // queued write completes.
                immediate |= m_writeQueue.Count == 0;
            } finally {
                m_writeQueueLock.ExitUpgradeableReadLock();
            }

            if (immediate) {
                Disconnect(SocketError.ConnectionAborted);
            }
        }

        public override void Read(ksStreamBuffer.Segment segment, IOHandler callback, object asyncState = null) {
            if (callback == null) {
                throw new ArgumentNullException("IOHandler callback cannot be null");
            }

            if (!IsConnected) {
                callback(this, segment, SocketError.NotConnected, asyncState);
                return;
            }

            if (m_disconnecting) {
                callback(this, segment, SocketError.Disconnecting, asyncState);
                return;
            }

            try {
                m_readQueueLock.EnterWriteLock();

                IOOperation op = new IOOperation(SocketAsyncOperation.Receive, segment, callback, asyncState);
                m_readQueue.Enqueue(op);

                // When the read queue contains only one op, no active read is happening
                if (m_readQueue.Count == 1) {
                    AsyncRead(op);
                }
            } finally {
                m_readQueueLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Initiates an asynchronous read operation.
        /// </summary>
        /// <param name="state">State.</param>
        private void AsyncRead(IOOperation state) {
            m_readOp = state;
            // The session fills the segment's array starting at its offset, up to Count bytes.
            m_session.ReceiveAsync(state.Segment.Array, state.Segment.Offset, state.Segment.Count, HandleAsyncRead);
        }

        /// <summary>
        /// Handles the result of an asynchronous read operation.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="result">Result code.</param>
        private void HandleAsyncRead(KcpClient session, SocketError result) {
            IOOperation op = m_readOp;
            m_readOp = null;

            if (result != SocketError.Success) {
                // Disconnect fails every queued operation, this one included; after an earlier
                // disconnect it has already been failed.
                Disconnect(result);
                return;
            }

            try {
                m_readQueueLock.EnterWriteLock();

                if (IsConnected) {
                    // The callback runs before the dequeue, so during it the finished read is
                    // still the head and ReadProgress still reports it.
                    op.Callback(this, op.Segment, result, op.AsyncState);
                    m_readQueue.Dequeue();

                    if (m_readQueue.Count > 0) {
                        // Starts the next queued read, which becomes the new head in flight.
                        AsyncRead(m_readQueue.Peek());
                    }
                }
            } finally {
                m_readQueueLock.ExitWriteLock();
            }
        }

        public override void Write(ksStreamBuffer.Segment segment, IOHandler callback, object asyncState = null) {
            if (callback == null) {
                throw new ArgumentNullException("IOHandler callback cannot be null");
            }

            if (!IsConnected) {
                callback(this, segment, SocketError.NotConnected, asyncState);
                return;
            }

            if (m_disconnecting) {
                callback(this, segment, SocketError.Disconnecting, asyncState);
                return;
            }

            try {
                m_writeQueueLock.EnterWriteLock();

                IOOperation op = new IOOperation(SocketAsyncOperation.Send, segment, callback, asyncState);
                m_writeQueue.Enqueue(op);

                // When the write queue contains only one op, no active write is happening
                if (m_writeQueue.Count == 1) {
                    AsyncWrite(op);
                }
            } finally {
                m_writeQueueLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Initiates an asynchronous write operation.
        /// </summary>
        /// <param name="state">State.</param>
        private void AsyncWrite(IOOperation state) {
            m_writeOp = state;
            // The session sends Count bytes from the segment's array, starting at its offset.
            m_session.SendAsync(state.Segment.Array, state.Segment.Offset, state.Segment.Count, HandleAsyncWrite);
        }

        /// <summary>
        /// Handles the result of an asynchronous write operation.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="result">Result code.</param>
        private void HandleAsyncWrite(KcpClient session, SocketError result) {
            IOOperation op = m_writeOp;
            m_writeOp = null;

            if (result != SocketError.Success) {
                // Disconnect fails every queued operation, this one included; after an earlier
                // disconnect it has already been failed.
                Disconnect(result);
                return;
            }

            try {
                m_writeQueueLock.EnterWriteLock();

                if (IsConnected) {
                    // As with reads, the callback runs while the finished write is still at the
                    // head of the queue.
                    op.Callback(this, op.Segment, result, op.AsyncState);
                    m_writeQueue.Dequeue();

                    // If more writes are queued, the next one starts. If none are left and a
                    // graceful disconnect is pending, the connection closes now that every queued
                    // write has been sent.
                    if (m_writeQueue.Count > 0) {
                        // Process next write
                        AsyncWrite(m_writeQueue.Peek());
                    } else if (m_disconnecting) {
                        // Close the connection
                        Disconnect(SocketError.ConnectionAborted);
                    }
                }
            } finally {
                m_writeQueueLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Disconnects with the specified error.
        /// </summary>
        /// <param name="error">Error.</param>
        private void Disconnect(SocketError error) {
            // Repeated calls, such as a failed operation after an earlier disconnect, stop here,
            // so OnDisconnect fires and pending operations fail only once.
            if (!m_connected) {
                return;
            }

            m_connected = false;
            m_disconnecting = false;

            if (OnDisconnect != null) {
                // Subscribers hear of the disconnect before the pending operations receive their
                // failure callbacks.
                OnDisconnect(this, error);
            }

            // All pending operations must be notified of their failure to execute
            IOOperation op = null;

            // Process reads
            try {
                m_readQueueLock.EnterWriteLock();

                // Each queued read, including the one in flight, gets the error through its own
                // callback, and the queue ends empty.
                while (m_readQueue.Count > 0) {
                    op = m_readQueue.Dequeue();
                    op.Callback(this, op.Segment, error, op.AsyncState);
                }
            } finally {
                m_readQueueLock.ExitWriteLock();
            }

            // Process writes
            try {
                m_writeQueueLock.EnterWriteLock();

                // Queued writes are failed the same way, after all the reads.
                while (m_writeQueue.Count > 0) {
                    op = m_writeQueue.Dequeue();
                    op.Callback(this, op.Segment, error, op.AsyncState);
                }
            } finally {
                m_writeQueueLock.ExitWriteLock();
            }

            // Clean up session
            if (m_session != null) {
                // Only a session that is still connected is closed with the error; the reference
                // is dropped in both cases.
                if (m_session.IsConnected) {
                    m_session.CloseWithError(error);
                }

                m_session = null;
            }
        }
    }
}
