using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ReactorServer;
using ServerScripts;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;
using VALSANO.Reactor.Client.Adaptors;
using Xunit;

// The client's connection factories are shared by all rooms, and ClientTests replaces them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VALSANO.Tests
{
    /// <summary>The game-server stand-in with the example scripts, joined by the client part.</summary>
    public class ServerHostTests
    {
        internal static ushort FreePort(SocketType type, ProtocolType protocol)
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, type, protocol))
            {
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return (ushort)((IPEndPoint)socket.LocalEndPoint).Port;
            }
        }

        internal static Host StartHost(List<string> log, Action<Settings> configure = null)
        {
            Settings settings = new Settings
            {
                TcpPort = FreePort(SocketType.Stream, ProtocolType.Tcp),
                RudpPort = FreePort(SocketType.Dgram, ProtocolType.Udp),
                Assembly = typeof(GameRoom).Assembly.Location,
            };
            settings.EntityScripts["Ball"] = new List<string> { "Ball" };
            configure?.Invoke(settings);
            Host host = new Host(settings, line => { lock (log) log.Add(line); });
            host.Start();
            ksBaseRoom.RegisterConnectionFactory(ksConnection.Protocols.TCP, () => new ksTCPConnection());
            ksBaseRoom.RegisterConnectionFactory(ksConnection.Protocols.RUDP, () => new ksRUDPConnection());
            return host;
        }

        internal static ksRoom Join(ksService service, ksConnection.Protocols protocol, int port, ksPlayerAPI.Session session = null)
        {
            ksRoom room = new ksRoom(new ksRoomInfo("127.0.0.1", (ushort)port));
            room.Protocol = protocol;
            service.JoinRoom(room, session);
            return room;
        }

        internal static void Pump(ksService service, Func<bool> until)
        {
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (!until() && DateTime.Now < deadline)
            {
                service.Update(0.02f, 0.02f);
                Thread.Sleep(20);
            }
            Assert.True(until());
        }

        internal static ksEntity OwnBall(ksRoom room)
        {
            foreach (ksEntity entity in room.Entities)
            {
                if (room.LocalPlayer != null && entity.Properties[Consts.OWNER].UInt == room.LocalPlayer.Id)
                    return entity;
            }
            return null;
        }

        [Fact]
        public void ClientsOverTcpAndRudpGetTheirMovingBallAndTheRpcAnswer()
        {
            List<string> log = new List<string>();
            Host host = StartHost(log);
            try
            {
                foreach (ksConnection.Protocols protocol in new[] { ksConnection.Protocols.TCP, ksConnection.Protocols.RUDP })
                {
                    ksService service = new ksService();
                    ksRoom room = Join(service, protocol, protocol == ksConnection.Protocols.TCP ? host.Settings.TcpPort : host.Settings.RudpPort);
                    ksMultiType[] welcome = null;
                    room.OnRPC[Consts.WELCOME] += args => welcome = args;
                    Pump(service, () => OwnBall(room) != null);
                    float start = OwnBall(room).Position.X;
                    room.CallRPC(Consts.GREET, "Ada");
                    Pump(service, () => welcome != null && OwnBall(room).Position.X > start + 0.1f);
                    Assert.Equal("Welcome, Ada", welcome[0].String);
                    service.LeaveRoom(room);
                }
            }
            finally
            {
                host.Stop();
            }
            Assert.Contains(log, line => line.StartsWith("RPC " + Consts.GREET));
        }

        [Fact]
        public void RudpDisconnectFailsAPendingReadOnce()
        {
            Host host = StartHost(new List<string>());
            try
            {
                ksRUDPConnection connection = new ksRUDPConnection();
                SocketError connected = SocketError.SocketError;
                connection.Connect("127.0.0.1", (ushort)host.Settings.RudpPort, (c, error, state) => connected = error);
                DateTime deadline = DateTime.Now.AddSeconds(10);
                while (connected == SocketError.SocketError && DateTime.Now < deadline)
                    Thread.Sleep(20);
                Assert.Equal(SocketError.Success, connected);

                int failures = 0;
                ksStreamBuffer buffer = ksStreamBuffer.Create();
                buffer.ResizeBuffer(1 << 20);
                Assert.True(buffer.TryGetSegment(out ksStreamBuffer.Segment segment));
                connection.Read(segment, (c, s, error, state) => { if (error != SocketError.Success) failures++; });
                connection.Disconnect(true);
                Assert.Equal(1, failures);
            }
            finally
            {
                host.Stop();
            }
        }

        [Fact]
        public void TcpResetFailsAPendingReadOnce()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ksTCPConnection connection = new ksTCPConnection();
            SocketError connected = SocketError.SocketError;
            connection.Connect("127.0.0.1", (ushort)((IPEndPoint)listener.LocalEndpoint).Port, (c, error, state) => connected = error);
            Socket server = listener.AcceptSocket();
            listener.Stop();
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (connected == SocketError.SocketError && DateTime.Now < deadline)
                Thread.Sleep(20);
            Assert.Equal(SocketError.Success, connected);

            int failures = 0;
            ksStreamBuffer buffer = ksStreamBuffer.Create();
            buffer.ResizeBuffer(16);
            Assert.True(buffer.TryGetSegment(out ksStreamBuffer.Segment segment));
            connection.Read(segment, (c, s, error, state) => { if (error != SocketError.Success) Interlocked.Increment(ref failures); });
            // Closing with a zero linger resets the connection, which fails the read in flight.
            server.LingerState = new LingerOption(true, 0);
            server.Close();
            while (failures == 0 && DateTime.Now < deadline)
                Thread.Sleep(20);
            Thread.Sleep(100);
            Assert.Equal(1, failures);
        }

        [Fact]
        public void PlayerLeavingDestroysItsBall()
        {
            List<string> log = new List<string>();
            Host host = StartHost(log);
            try
            {
                ksService service = new ksService();
                ksRoom leaving = Join(service, ksConnection.Protocols.TCP, host.Settings.TcpPort);
                ksRoom staying = Join(service, ksConnection.Protocols.TCP, host.Settings.TcpPort);
                Pump(service, () => OwnBall(leaving) != null && OwnBall(staying) != null && staying.Entities.Count == 2);
                uint ballId = OwnBall(leaving).Id;
                ksEntity destroyed = null;
                staying.OnDestroyEntity += entity => destroyed = entity;
                service.LeaveRoom(leaving);
                Pump(service, () => destroyed != null);
                Assert.Equal(ballId, destroyed.Id);
                Assert.Single(staying.Entities);
            }
            finally
            {
                host.Stop();
            }
        }
    }
}
