/***************
 * ksTCPConnection is a TCP connection at the socket layer, asynchronous using the Asynchronous Programming Model (APM).
 * A connection has asynchronous operations for connecting to a server and joins the disconnected and
 * connected mode in an exclusive way. While connected ksConnection has two asynchronous operations for I/O:
 * read or write.
 * <para>The clients can use a connection as follows: first invoke Connect by passing the host and port
 * of the remote endpoint and invoke Disconnect to close the connection and release the endpoint.
 * While connected the application can invoke read or write operations. A connection can be in one of the following states:</para>
 * 
 * <para>DISCONNECTED: a connection is created in the disconnected mode. The IsConnected property is set to false.</para>
 * <para>CONNECTED: a conection is in the connected mode when the IsConnected property is true.</para>
 ***************/

using System;
using System.Collections.Generic;      // Queue
using System.Threading;                // ReaderWriterLockSlim
using System.Net;                      // IPAddress
using System.Net.Sockets;              // Socket, IP, AddressFamily, ProtocolType

namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// Connection at the socket layer using TCP, asynchronously with the Asynchronous Programming Model (APM).
    /// <para>See https://msdn.microsoft.com/en-us/library/ms233553.aspx</para>
    /// <para>See https://msdn.microsoft.com/en-us/library/ms229009.aspx</para>
    /// <para>See https://msdn.microsoft.com/en-us/library/ms233523.aspx</para>
    /// </summary>
    public class ksTCPConnection : ksConnection
    {
        #region Constants

        /// <summary>I/O chunks limit in bytes.</summary>
        private const int IO_LIMIT = 65536;

        /// <summary>The default TTL for connections.
        /// This is defined by Microsoft and may not be adjusted as it is the value Windows uses in its default sockets registery settings.</summary>
        private const short DEFAULT_TTL = 128;

        #endregion

        /// <summary>Configuration settings applied to new connections.</summary>
        private static ConfigSettings m_config = new ConfigSettings();

        /// <summary>Configuration settings for TCP connections.
        /// These settings will be applied to any new connections created after the settings are changed.</summary>
        public static ConfigSettings Config { get { return m_config; } }

        /// <summary>Configuration settings applied to new connections.</summary>
        public class ConfigSettings
        {
            /// <summary>
            /// These defaults are copied onto each new socket in the constructor, so changing them
            /// affects only connections created afterwards.
            /// </summary>
            public bool     ExclusiveAddressUse = true;
            public bool     NoDelay             = true;
            /// <summary>
            /// Linger enabled with a zero timeout makes Close discard unsent data and reset the
            /// connection rather than wait for a graceful close.
            /// </summary>
            public LingerOption LingerState     = new LingerOption(true, 0);
            /// <summary>
            /// Timeouts are in milliseconds; 3000 is three seconds.
            /// </summary>
            public int      ReceiveTimeout      = 3000;
            public int      ReceiveBufferSize   = 8192;
            public int      SendTimeout         = 3000;
            public int      SendBufferSize      = 8192;
            public short    TTL                 = DEFAULT_TTL;
        }

        /// <summary>The socket used.</summary>
        private Socket      m_socket;

        /// <summary>The remote end point if resolved. Invalid otherwise.</summary>
        private IPEndPoint  m_endPoint;

        /// <summary>Indicates if the mode of the connection is connected.</summary>
        /// <remarks>Set to true when the connect was successful and false when the disconnect procedure was completed.</remarks>
        private bool        m_connected;

        /// <summary>Indicates if the connection is in the process of shutting down.</summary>
        /// <remarks>When set to true there is an outstanding Disconnect request and the connection will move into the disconnected
        /// state after all pending write operations are completed.</remarks>
        private bool        m_disconnecting;

        /// <summary>Makes the check and clearing of <see cref="m_connected"/> on disconnect one step.</summary>
        private readonly object m_disconnectLock = new object();

        /// <summary>Use synchronization for the read I/O queue.</summary>
        private ReaderWriterLockSlim m_readQueueLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>Use synchronization for the write I/O queue.</summary>
        private ReaderWriterLockSlim m_writeQueueLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>Queue of read I/O operations on <see cref="m_socket"/>.</summary>
        private Queue<IOOperation> m_readQueue = new Queue<IOOperation>();

        /// <summary>Queue of write I/O operations on <see cref="m_socket"/>.</summary>
        private Queue<IOOperation> m_writeQueue = new Queue<IOOperation>();

        /// <summary>Called when the connection has disconnected.</summary>
        public override event DisconnectHandler OnDisconnect;

        /// <summary>Returns true if the connection has been established.</summary>
        public override bool IsConnected { get { return m_connected; } }

        /// <summary>The progress of the front read operation in the queue.</summary>
        public override ksFrameInfo ReadProgress
        {
            get
            {
                try
                {
                    // The read queue is also entered from IOComplete on a socket callback thread,
                    // so the front operation is only peeked under the lock.
                    m_readQueueLock.EnterReadLock();

                    if (m_readQueue.Count > 0)
                    {
                        IOOperation op = m_readQueue.Peek();
                        // Total and Processed are byte counts of the segment; e.g. 10000 and 4096
                        // mean 4096 of 10000 bytes have been moved so far.
                        return new ksFrameInfo(op.Total, op.Processed);
                    }
                    // An empty queue reports 0 of 0 rather than throwing from Peek.
                    return new ksFrameInfo(0, 0);
                }
                finally
                {
                    m_readQueueLock.ExitReadLock();
                }
            }
        }

        /// <summary>The progress of the front write operation in the queue.</summary>
        public override ksFrameInfo WriteProgress
        {
            get
            {
                // The write side takes both a monitor on the queue and the reader-writer lock;
                // writers elsewhere use only the reader-writer lock.
                lock (m_writeQueue)
                {
                    try
                    {
                        m_writeQueueLock.EnterReadLock();

                        if (m_writeQueue.Count > 0)
                        {
                            IOOperation op = m_writeQueue.Peek();
                            return new ksFrameInfo(op.Total, op.Processed);
                        }
                        return new ksFrameInfo(0, 0);
                    }
                    finally
                    {
                        m_writeQueueLock.ExitReadLock();
                    }
                }
            }
        }

        /// <summary>
        /// Constructs an endpoint in a disconnected mode.
        /// </summary>
        public ksTCPConnection()
        {
            m_socket                    = new Socket(SocketType.Stream, ProtocolType.Tcp);
            m_socket.NoDelay            = m_config.NoDelay;
            m_socket.ExclusiveAddressUse= m_config.ExclusiveAddressUse;
            m_socket.LingerState        = m_config.LingerState;
            m_socket.ReceiveTimeout     = m_config.ReceiveTimeout;
            m_socket.ReceiveBufferSize  = m_config.ReceiveBufferSize;
            m_socket.SendTimeout        = m_config.SendTimeout;
            m_socket.SendBufferSize     = m_config.SendBufferSize;
            // Setting Ttl can throw on some platforms; the failure is logged and the socket is
            // still usable.
            try
            {
                m_socket.Ttl            = m_config.TTL;
            }
            catch (SocketException e)
            {
                string message = "Unable to set TTL: " + e.Message;
                // Only a non-default TTL that could not be applied is reported as a warning, since
                // losing the default changes nothing the caller asked for.
                if (m_config.TTL != DEFAULT_TTL)
                    ksLog.Warning(this, message);
                else ksLog.Info(this, message);
            }
        }

        /// <summary>
        /// Connect to a remote host.
        /// </summary>
        /// <param name="host">The hostname or IP address of the remote host to connect to.</param>
        /// <param name="port">The port number of the remote host to connect to.</param>
        /// <param name="callback">The connect event handler</param>
        /// <param name="asyncState">User state object to pass to the connect event.</param>
        public override void Connect(string host, ushort port, ConnectHandler callback, object asyncState=null)
        {
            // Validate
            if (callback == null)
                throw new ArgumentNullException("Connection callback cannot be null");

            // Host and port are stored before resolution so they remain available even if
            // resolution fails.
            m_host = host;
            m_port = port;

            // Find the endpoint to connect to
            IPHostEntry hostEntry = Dns.GetHostEntry(host);
            // Dns.GetHostEntry throws on an unknown name rather than returning null, so this
            // branch covers only an empty result.
            if ((hostEntry == null) || (hostEntry.AddressList == null))
            {
                // Unknown host
                callback(null, SocketError.HostNotFound, asyncState);
                return;
            }

            IPAddress hostAddress = IPAddress.None;
            // The loop keeps the last IPv4 or IPv6 address found, not the first.
            for (int i = 0; i < hostEntry.AddressList.Length; i++)
                if ((hostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork) || (hostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetworkV6))
                    hostAddress = hostEntry.AddressList[i];
            // IPAddress.None is used as the "nothing found" marker; any address of another family
            // leaves it unchanged.
            if (hostAddress == IPAddress.None)
            {
                // Host is not an IP4 or IP6 host
                callback(null, SocketError.HostNotFound, asyncState);
                return;
            }

            m_endPoint = new IPEndPoint(hostAddress, port);

            // Asynchronously connect
            ConnectOperation op           = new ConnectOperation(callback, asyncState);
            SocketAsyncEventArgs connectArgs = new SocketAsyncEventArgs();
            connectArgs.RemoteEndPoint    = m_endPoint;
            // The operation rides in UserToken so the completion handler can find the caller's
            // callback and state.
            connectArgs.UserToken         = op;                // Keep context with operation
            connectArgs.Completed        += HandleAsyncConnect;
            // ConnectAsync returns false when it finished synchronously; Completed is then not
            // raised, so the handler must be called here.
            if (m_socket.ConnectAsync(connectArgs) == false)
                HandleAsyncConnect(null, connectArgs);          // Completed synchronously
        }

        /// <summary>
        /// Disconnect from a host so that we have the connection to the disconnected mode.
        /// An application performs immediate and graceful disconnect. In an immediate disconnect all pending
        /// I/O operations are aborted and in graceful disconnect we wait for the pending operations to
        /// complete normally.
        /// </summary>
        /// <param name="immediate">When true disconnect immediately even if there are pending messages; otherwise wait until all pending messages have been sent.</param>
        public override void Disconnect(bool immediate)
        {
            // Refuse new I/O operations while shutting down
            m_disconnecting = true;

            // An upgradeable lock lets this read the queue count while still excluding concurrent
            // writers.
            try
            {
                // With no queued writes there is nothing to drain, so a graceful request becomes
                // an immediate one.
                m_writeQueueLock.EnterUpgradeableReadLock();

                // Abort connection now
                immediate |= (m_writeQueue.Count == 0);
            }
            finally
            {
                m_writeQueueLock.ExitUpgradeableReadLock();
            }

            // Disconnect now
            if (immediate)
                Disconnect(SocketError.ConnectionAborted);
        }

        /// <summary>
        /// Asynchronously receives data from a connected socket.
        /// <para>Read operations are queued and executed one at a time in order.</para>
        /// </summary>
        /// <param name="segment">The chunk of data to receive.</param>
        /// <param name="callback">The I/O event handler.</param>
        /// <param name="asyncState">User state object to pass to the event.</param>
        public override void Read(ksStreamBuffer.Segment segment, IOHandler callback, object asyncState=null)
        {
            // The callback is required because every outcome, including failure, is reported
            // through it rather than thrown.
            if (callback == null)
                throw new ArgumentNullException("IOHandler callback cannot be null");

            if (!IsConnected)
            {
                callback(this, segment, SocketError.NotConnected, asyncState);
                return; // Not connected
            }

            // Once a disconnect is pending, new reads are refused so the queue can only shrink.
            if (m_disconnecting)
            {
                callback(this, segment, SocketError.Disconnecting, asyncState);
                return;
            }

            // Only the front of the queue has an outstanding socket call; later reads wait and are
            // started by IOComplete when the front finishes.
            try
            {
                m_readQueueLock.EnterWriteLock();
                IOOperation op = new IOOperation(SocketAsyncOperation.Receive, segment, callback, asyncState);
                m_readQueue.Enqueue(op);
                // Count equal to one means this is the only operation, so nothing else is in
                // flight and it must be started now.
                if (m_readQueue.Count == 1)     // > 1 means one read operation executing at the moment, otherwise execute first in the queue
                    IOExecute(op);
            }
            finally
            {
                m_readQueueLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Asynchronously sends data using a connected socket.
        /// <para>Write operations are queued and executed one at a time in order.</para>
        /// </summary>
        /// <param name="segment">The chunk of data to send.</param>
        /// <param name="callback">The I/O event handler.</param>
        /// <param name="asyncState">User state object to pass to the event.</param>
        public override void Write(ksStreamBuffer.Segment segment, IOHandler callback, object asyncState=null)
        {
            if (callback == null)
                throw new ArgumentNullException("IOHandler callback cannot be null");

            if (!IsConnected)
            {
                callback(this, segment, SocketError.NotConnected, asyncState);
                return; // Not connected
            }

            // Writes are refused while disconnecting so a graceful disconnect is guaranteed to
            // finish once the queued writes drain.
            if (m_disconnecting)
            {
                callback(this, segment, SocketError.Disconnecting, asyncState);
                return;
            }

            try
            {
                m_writeQueueLock.EnterWriteLock();
                IOOperation op = new IOOperation(SocketAsyncOperation.Send, segment, callback, asyncState);
                m_writeQueue.Enqueue(op);
                // The same single-in-flight rule as reads keeps bytes from separate writes from
                // interleaving on the stream.
                if (m_writeQueue.Count == 1)    // > 1 means one write operation executing at the moment, otherwise execute first in the queue
                    IOExecute(op);
            }
            finally
            {
                m_writeQueueLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Handles the completion of an asynchronous connect and reports the result.
        /// </summary>
        /// <param name="socket">The socket being used to connect the endpoint.</param>
        /// <param name="args">Contains context information and holds the result of connect.</param>
        private void HandleAsyncConnect(object socket, SocketAsyncEventArgs args)
        {
            // Called either from the socket's Completed event or directly when ConnectAsync
            // finished synchronously.
            ConnectOperation op = (args.UserToken as ConnectOperation);
            // The connected flag is set before the callback so that a Read or Write issued from
            // inside it is accepted.
            m_connected = (args.SocketError == SocketError.Success);
            op.Callback(this, args.SocketError, op.AsyncState);
        }

        /// <summary>
        /// Asynchronously perform an I/O operation.
        /// </summary>
        /// <param name="op">The operation to execute.</param>
        private void IOExecute(IOOperation op)
        {
            SocketAsyncEventArgs args   = new SocketAsyncEventArgs();
            // Each socket call moves at most IO_LIMIT bytes; e.g. a 100000-byte segment is sent as
            // 65536 then 34464.
            args.SetBuffer(op.Segment.Array, op.Segment.Offset, Math.Min(op.Total - op.Processed, IO_LIMIT));
            args.Completed             += IOComplete;
            args.UserToken              = op;                // Keep context with operation
            IOContinue(args);
        }

        /// <summary>
        /// Asynchronouly continue sending or receiving from a connected socket to complete the operation.
        /// </summary>
        /// <param name="args">Arguments for the read or write operation.</param>
        private void IOContinue(SocketAsyncEventArgs args)
        {
            IOOperation op = (args.UserToken as IOOperation);
            // An unknown operation type is treated as an immediate failed completion so its
            // callback still fires.
            bool result = false;
            if      (op.Type == SocketAsyncOperation.Receive)
                result = m_socket.ReceiveAsync(args);
            else if (op.Type == SocketAsyncOperation.Send)
                result = m_socket.SendAsync(args);
            else args.SocketError   = SocketError.OperationAborted;

            // Immediately handle a synchronous completion
            if (result == false)
                IOComplete(m_socket, args);
        }

        /// <summary>
        /// Handles an asynchronous read- or write event from the network.
        /// </summary>
        /// <param name="socket">The socket the event was triggered on.</param>
        /// <param name="args">Arguments for the read or write operation.</param>
        private void IOComplete(object socket, SocketAsyncEventArgs args)
        {
            IOOperation op      = (args.UserToken as IOOperation);
            // Any socket error tears the whole connection down; Disconnect fails every queued
            // operation, this one included, and after an earlier disconnect it has already failed.
            if (args.SocketError != SocketError.Success)
            {
                Disconnect(args.SocketError);
                args.Dispose();
                return;
            }

            int transferred     = args.BytesTransferred;
            // Zero bytes on a successful receive means the peer closed the stream; the pending
            // operation is then completed by Disconnect's queue drain rather than here.
            if (transferred == 0)
            {
                // This means no bytes were transferred and Complete will not be called again for this connectino.
                Disconnect(SocketError.ConnectionReset);
                args.Dispose();
                return;
            }

            op.Processed        += transferred;
            // Processed accumulates across chunks and the operation completes only when it equals
            // Total exactly.
            if (op.Processed == op.Total)
            {
                // Operation complete, move onto next pending operation if there is one
                if (op.Type == SocketAsyncOperation.Receive)
                {
                    try
                    {
                        m_readQueueLock.EnterWriteLock();
                        // If the connection dropped meanwhile, Disconnect has already drained the
                        // queue and reported this operation, so it must not be dequeued or
                        // reported again.
                        if (IsConnected)
                        {
                            // The callback runs before Dequeue, so ReadProgress during the
                            // callback still shows the finished operation as complete.
                            op.Callback(this, op.Segment, args.SocketError, op.AsyncState);
                            m_readQueue.Dequeue();
                            // Starting the next queued read here keeps exactly one read
                            // outstanding at a time.
                            if (m_readQueue.Count > 0)
                                IOExecute(m_readQueue.Peek());
                        }
                    }
                    finally
                    {
                        m_readQueueLock.ExitWriteLock();
                    }
                }
                else if (op.Type == SocketAsyncOperation.Send)
                {
                    try
                    {
                        m_writeQueueLock.EnterWriteLock();
                        if (IsConnected)
                        {
                            op.Callback(this, op.Segment, args.SocketError, op.AsyncState);
                            m_writeQueue.Dequeue();
                            // A graceful disconnect completes only when the last queued write has
                            // been fully sent.
                            if (m_writeQueue.Count > 0)
                                IOExecute(m_writeQueue.Peek());
                            else if (m_disconnecting)
                                Disconnect(SocketError.ConnectionAborted);
                        }
                    }
                    finally
                    {
                        m_writeQueueLock.ExitWriteLock();
                    }
                }
                // A new SocketAsyncEventArgs is made per operation, so this one is disposed once
                // its operation is done.
                args.Dispose();
            }
            else
            {
                // Incomplete operation, move onto the next (async) chunk of bytes for this operation
                args.SetBuffer(args.Offset + transferred, Math.Min(op.Total - op.Processed, IO_LIMIT));
                IOContinue(args);
            }
        }

        /// <summary>
        /// Called when the connection was either unexpectedly lost or disconnect was called by the client.
        /// </summary>
        private void Disconnect(SocketError error)
        {
            // Guards against running twice, since both an I/O error and an explicit disconnect can
            // reach this, from the read and the write completions at once.
            // Flags are cleared before callbacks run so that any Read or Write issued from
            // OnDisconnect or an I/O callback is rejected as not connected.
            lock (m_disconnectLock)
            {
                if (m_connected == false)
                    return;
                m_connected = false;
            }
            m_disconnecting = false;
            if (OnDisconnect != null)
                OnDisconnect(this, error);

            // Signal completion on any pending or in-flight I/O operations
            IOOperation op  = null;
            try
            {
                m_readQueueLock.EnterWriteLock();

                // Every queued operation, including the one in flight, is reported with the
                // disconnect error so no caller is left waiting.
                while (m_readQueue.Count > 0)
                {
                    op = m_readQueue.Dequeue();
                    op.Callback(this, op.Segment, error, op.AsyncState);
                }
            }
            finally
            {
                m_readQueueLock.ExitWriteLock();
            }

            try
            {
                m_writeQueueLock.EnterWriteLock();

                while (m_writeQueue.Count > 0)
                {
                    op = m_writeQueue.Dequeue();
                    op.Callback(this, op.Segment, error, op.AsyncState);
                }
            }
            finally
            {
                m_writeQueueLock.ExitWriteLock();
            }

            if (m_socket != null)
            {
                // Shutdown throws on a socket that is not connected, hence the check; Close(0)
                // then releases it without waiting.
                if (m_socket.Connected)
                    m_socket.Shutdown(SocketShutdown.Both);
                m_socket.Close(0);
                // The socket is not recreated, so this instance cannot connect again after a
                // disconnect.
                m_socket = null;
            }
        }

        /// <summary>
        /// Attempt to diagnose the cause of a connection failure.
        /// Call this function immediately after a connection failure to diagnose why the connection may have failed.
        /// This function will return a string containing the results of its query.
        /// </summary>
        /// <param name="host">The hostname or IP address of the host to connect to.</param>
        /// <param name="port">The port of the host to connect to.</param>
        /// <returns>
        /// A string containing advisory information about why a connection may have failed.
        /// </returns>
        public static string DiagnoseConnectionFailure(string host, ushort port)
        {
            string advisory = "";

            // Ping google for connectivity advice
            System.Net.NetworkInformation.Ping transmitter = new System.Net.NetworkInformation.Ping();
            try
            {
                // A failed ping to a well-known public address suggests the local network itself
                // is down.
                if (transmitter.Send("8.8.8.8", 3000).Status != System.Net.NetworkInformation.IPStatus.Success)  // Google
                    advisory = "Unable to ping 8.8.8.8\n";
            }
            catch
            {
                advisory = "Unable to ping 8.8.8.8\n";
            }

            // Ping host for connectivity advice
            try
            {
                if (transmitter.Send(host, 3000).Status != System.Net.NetworkInformation.IPStatus.Success)
                    advisory = advisory += "Unable to ping " + host + "\n";
            }
            catch
            {
                advisory = advisory += "Unable to ping " + host + "\n";
            }

            // Lookup the hostname or IP address
            try
            {
                IPHostEntry hostEntry = Dns.GetHostEntry(host);
                string address = "";
                foreach (IPAddress addr in hostEntry.AddressList)
                {
                    if (address.Length > 0)
                        address += ", ";
                    address += addr.ToString();
                }
                advisory += host + " resolves to " + address + "\n";
            }
            catch
            {
                advisory += "Unable to resolve " + host + "\n";
            }

            // Create an outbound connection on port 21312
            try
            {
                // A failure here and not on the requested port points to the fixed port being
                // blocked.
                TcpClient mulConn = new TcpClient(host, 21312);  // Multiplexer port number
                mulConn.Close();
            }
            catch
            {
                advisory = advisory += "Unable to create a connection to " + host + " on the Multiplexer\n";
            }

            // Create an outbound connection on specified port
            try
            {
                TcpClient hostConn = new TcpClient(host, port);
                hostConn.Close();
            }
            catch
            {
                advisory = advisory += "Unable to create a connection to " + host + " on port " + port + "\n";
            }

            return advisory;
        }
    }
}
