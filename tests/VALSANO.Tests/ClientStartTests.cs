using System;
using System.Collections.Generic;
using System.Net.Sockets;
using ReactorServer;
using ServerScripts;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;
using VALSANO.Reactor.Client.Adaptors;
using WebAPI;
using Xunit;

namespace VALSANO.Tests
{
    /// <summary>The client part against the web API and game-server stand-ins.</summary>
    public class ClientStartTests
    {
        private static WebService StartWeb()
        {
            WebService web = new WebService { Port = ServerHostTests.FreePort(SocketType.Stream, ProtocolType.Tcp), Key = "key", Secret = "secret" };
            web.Start();
            return web;
        }

        private static ksService Service(WebService web)
        {
            ksService service = new ksService();
            service.PlayerAPI.Initialize(web.Url, web.Key, web.Secret);
            return service;
        }

        /// <summary>Runs a player API request and returns its error, null on success.</summary>
        private static string Call(ksService service, Action<ksPlayerAPI.GenericCallback> request)
        {
            string error = "pending";
            request((e, state) => error = e);
            ServerHostTests.Pump(service, () => error != "pending");
            return error;
        }

        private static ksPlayerAPI.Session Login(ksService service, string username, string password, out string error)
        {
            ksPlayerAPI.Session session = null;
            string loginError = null;
            bool done = false;
            service.PlayerAPI.LoginWithUsername(username, password, (e, s, state) => { loginError = e; session = s; done = true; });
            ServerHostTests.Pump(service, () => done);
            error = loginError;
            return session;
        }

        [Fact]
        public void RegisteredPlayerLogsInAndAWrongPasswordGetsAnError()
        {
            WebService web = StartWeb();
            try
            {
                ksService service = Service(web);
                string error = Call(service, done => service.PlayerAPI.Register("ada@example.com", "ada", "secret1", done));
                Assert.Null(error);

                ksPlayerAPI.Session session = Login(service, "ada", "secret1", out error);
                Assert.Null(error);
                Assert.True(session.IsValid);
                Assert.Null(Login(service, "ada", "wrong", out error));
                Assert.Contains("401", error);
            }
            finally
            {
                web.Stop();
            }
        }

        [Fact]
        public void LinkedDeviceLogsInUntilItIsUnlinked()
        {
            WebService web = StartWeb();
            try
            {
                ksService service = Service(web);
                string error = Call(service, done => service.PlayerAPI.Register(null, "cy", "secret3", done));
                ksPlayerAPI.Session session = Login(service, "cy", "secret3", out error);
                Func<ksPlayerAPI.Session> deviceLogin = () =>
                {
                    ksPlayerAPI.Session deviceSession = null;
                    bool done = false;
                    service.PlayerAPI.LoginWithDeviceID("phone-1", ksPlayerAPI.DeviceTypes.Android, false, (e, s, state) => { deviceSession = s; done = true; });
                    ServerHostTests.Pump(service, () => done);
                    return deviceSession;
                };

                Assert.Null(Call(service, done => session.LinkDeviceID("phone-1", ksPlayerAPI.DeviceTypes.Android, done)));
                Assert.Equal(session.PlayerId, deviceLogin().PlayerId);
                Assert.Null(Call(service, done => session.UnlinkDeviceID("phone-1", ksPlayerAPI.DeviceTypes.Android, done)));
                Assert.Null(deviceLogin());
            }
            finally
            {
                web.Stop();
            }
        }

        [Fact]
        public void RunningRoomIsListedAndOnlyAValidSessionJoinsIt()
        {
            WebService web = StartWeb();
            Host host = ServerHostTests.StartHost(new List<string>(), settings =>
            {
                settings.WebApiUrl = web.Url;
                settings.WebApiKey = web.Key;
                settings.WebApiSecret = web.Secret;
            });
            try
            {
                ksService service = Service(web);
                List<ksRoomInfo> rooms = null;
                ServerHostTests.Pump(service, () =>
                {
                    if (rooms == null || rooms.Count == 0)
                        service.GetServers(web.Url + "/v1/servers", "example.game." + host.Settings.Image, (list, e) => rooms = list);
                    return rooms != null && rooms.Count == 1;
                });
                Assert.Equal(host.Settings.TcpPort, rooms[0].Port);

                string error = Call(service, done => service.PlayerAPI.Register(null, "bo", "secret2", done));
                ksPlayerAPI.Session session = Login(service, "bo", "secret2", out error);
                ksBaseRoom.ConnectStatus? joined = null, forged = null;
                ksRoom room = ServerHostTests.Join(service, ksConnection.Protocols.TCP, rooms[0].Port, session);
                room.OnConnect += (status, custom) => joined = status;
                ksRoom other = ServerHostTests.Join(service, ksConnection.Protocols.TCP, rooms[0].Port, service.PlayerAPI.CreateSession("bm9wZTpub3Bl"));
                other.OnConnect += (status, custom) => forged = status;
                ServerHostTests.Pump(service, () => joined != null && forged != null);
                Assert.Equal(ksBaseRoom.ConnectStatus.SUCCESS, joined);
                Assert.Equal(ksBaseRoom.ConnectStatus.REFUSED, forged);
                Assert.False(other.IsConnected);
            }
            finally
            {
                host.Stop();
                web.Stop();
            }
        }

        [Fact]
        public void ReliableUdpJoinWhereNothingAnswersReportsItsConnectStatus()
        {
            ksService service = new ksService();
            ksBaseRoom.ConnectStatus? status = null;
            ksRoom room = ServerHostTests.Join(service, ksConnection.Protocols.RUDP, ServerHostTests.FreePort(SocketType.Dgram, ProtocolType.Udp));
            room.OnConnect += (result, custom) => status = result;
            ServerHostTests.Pump(service, () => status != null);
            Assert.NotNull(status);
            Assert.NotEqual(ksBaseRoom.ConnectStatus.SUCCESS, status);
        }

        [Fact]
        public void InputPredictorMovesTheOwnBallBetweenServerFramesAndLeaveRoomDisconnects()
        {
            Host host = ServerHostTests.StartHost(new List<string>(), settings => settings.FramesPerSecond = 10);
            try
            {
                ksService service = new ksService();
                service.PlayerControllerFactory.Register(typeof(BallController));
                ksRoom room = ServerHostTests.Join(service, ksConnection.Protocols.TCP, host.Settings.TcpPort);
                ServerHostTests.Pump(service, () => ServerHostTests.OwnBall(room) != null && ServerHostTests.OwnBall(room).PlayerController != null);
                ksEntity ball = ServerHostTests.OwnBall(room);
                Assert.IsType<ksConvergingInputPredictor>(ball.Predictor);
                service.InputMarshaller.SetAxis(BallController.HORIZONTAL, 1f);

                // Between two server frames the client updates several times.
                bool advancedBetweenFrames = false;
                ulong frame = room.Time.Frame;
                float x = ball.Position.X;
                ServerHostTests.Pump(service, () =>
                {
                    advancedBetweenFrames |= room.Time.Frame == frame && ball.Position.X > x;
                    frame = room.Time.Frame;
                    x = ball.Position.X;
                    return advancedBetweenFrames;
                });

                // The held axis reaches the server's controller: the ball runs faster than its
                // rigid body's 1 unit per second.
                Func<float> serverX = () => host.Room.DynamicEntities[0].Transform.Position.X;
                double startTime = host.Room.Time.Time;
                float startX = serverX();
                ServerHostTests.Pump(service, () => host.Room.Time.Time - startTime > 0.5);
                Assert.True((serverX() - startX) / (host.Room.Time.Time - startTime) > 2f);

                ksBaseRoom.ConnectStatus? disconnected = null;
                room.OnDisconnect += status => disconnected = status;
                service.LeaveRoom(room);
                ServerHostTests.Pump(service, () => disconnected != null);
                Assert.Equal(ksBaseRoom.ConnectionStates.DISCONNECTED, room.ConnectionState);
            }
            finally
            {
                host.Stop();
            }
        }
    }
}
