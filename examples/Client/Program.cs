/*
 * The example client: does the engine's part for the client part. It joins the example room
 * (examples/ServerScripts on the game-server stand-in) and updates the service at a fixed step,
 * printing what arrives, or runs the player and room-list calls against the web API stand-in.
 *
 * Usage: Client join [--host H] [--port P] [--protocol tcp|rudp] [--session S] [--seconds N] [--predictor client]
 *        Client register <email> <username> <password> [--web URL]
 *        Client login email|username|device <value> [password] [--web URL]
 *        Client servers [--web URL] [--binding B]
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ServerScripts;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;
using VALSANO.Reactor.Client.Adaptors;

namespace Client
{
    public static class Program
    {
        private const float STEP = 0.02f;

        public static int Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>
            {
                { "host", "127.0.0.1" }, { "protocol", "tcp" }, { "seconds", "3" }, { "web", "http://127.0.0.1:8080" },
                { "key", "example-key" }, { "secret", "example-secret" }, { "binding", "example.game.1" },
            };
            List<string> words = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("--") && i + 1 < args.Length)
                    options[args[i].Substring(2)] = args[++i];
                else
                    words.Add(args[i]);
            }
            string command = words.Count > 0 ? words[0] : "join";
            ksService service = new ksService();
            service.PlayerAPI.Initialize(options["web"], options["key"], options["secret"]);
            switch (command)
            {
                case "register":
                    string error = "pending";
                    service.PlayerAPI.Register(words[1], words[2], words[3], (e, state) => error = e);
                    Pump(service, () => error != "pending");
                    Console.WriteLine(error == null ? "Registered " + words[2] : "Register error: " + error);
                    return error == null ? 0 : 1;
                case "login":
                    return Login(service, words[1], words[2], words.Count > 3 ? words[3] : null);
                case "servers":
                    List<ksRoomInfo> rooms = null;
                    service.GetServers(options["web"] + "/v1/servers", options["binding"], (list, e) =>
                    {
                        rooms = list;
                        if (e != null)
                            Console.WriteLine("Servers error: " + e);
                    });
                    Pump(service, () => rooms != null);
                    Console.WriteLine(rooms.Count + " room(s)");
                    foreach (ksRoomInfo room in rooms)
                        Console.WriteLine("Room " + room.Id + " '" + room.Name + "' at " + room.Host + ":" + room.Port);
                    return 0;
                default:
                    ksPlayerAPI.Session session = options.ContainsKey("session") ? service.PlayerAPI.CreateSession(options["session"]) : null;
                    // The own ball's input predictor: converging by default, or client-only.
                    if (options.ContainsKey("predictor") && options["predictor"] == "client")
                        ksEntity.InputPredictorFactory = () => new ksClientInputPredictor();
                    bool rudp = options["protocol"].ToLower() == "rudp";
                    ushort port = ushort.Parse(options.ContainsKey("port") ? options["port"] : rudp ? "8001" : "8000");
                    return Join(service, options["host"], port, rudp ? ksConnection.Protocols.RUDP : ksConnection.Protocols.TCP, session,
                        float.Parse(options["seconds"]));
            }
        }

        /// <summary>Updates the service at the fixed step until the condition holds, for up to ten seconds.</summary>
        private static void Pump(ksService service, Func<bool> until)
        {
            for (int i = 0; i < 500 && !until(); i++)
            {
                service.Update(STEP, STEP);
                Thread.Sleep((int)(STEP * 1000));
            }
        }

        private static int Login(ksService service, string kind, string value, string password)
        {
            string error = null;
            ksPlayerAPI.Session session = null;
            bool done = false;
            ksPlayerAPI.LoginCallback callback = (e, s, state) => { error = e; session = s; done = true; };
            if (kind == "email")
                service.PlayerAPI.LoginWithEmail(value, password, callback);
            else if (kind == "username")
                service.PlayerAPI.LoginWithUsername(value, password, callback);
            else
                service.PlayerAPI.LoginWithDeviceID(value, ksPlayerAPI.DeviceTypes.Other, true, callback);
            Pump(service, () => done);
            Console.WriteLine(session != null ? "Session for player " + session.PlayerId + ": " + session.ToBase64() : "Login error: " + error);
            return session != null ? 0 : 1;
        }

        /// <summary>
        /// Joins, greets the room, holds the horizontal axis so the controlled ball is predicted
        /// between server frames, and leaves after the given time.
        /// </summary>
        private static int Join(ksService service, string host, ushort port, ksConnection.Protocols protocol, ksPlayerAPI.Session session, float seconds)
        {
            service.PlayerControllerFactory.Register(typeof(BallController));
            ksRoom room = new ksRoom(new ksRoomInfo(host, port));
            room.Protocol = protocol;
            ksBaseRoom.ConnectStatus? status = null;
            bool disconnected = false;
            room.OnConnect += (s, custom) => { status = s; Console.WriteLine("Connect status: " + s + (custom != 0 ? " (" + custom + ")" : "")); };
            room.OnDisconnect += s => { disconnected = true; Console.WriteLine("Disconnected: " + s); };
            room.OnPlayerJoin += player => Console.WriteLine("Player " + player.Id + " joined; players: " + room.Players.Count);
            room.OnPlayerLeave += player => Console.WriteLine("Player " + player.Id + " left; players: " + room.Players.Count);
            room.OnSpawnEntity += entity =>
            {
                Console.WriteLine("Spawned entity " + entity.Id + " of type " + entity.AssetId + " at " + entity.Position + ", owner " + entity.Properties[Consts.OWNER]);
                entity.OnPropertyChange[Consts.OWNER] += (oldValue, newValue) => Console.WriteLine("Entity " + entity.Id + " owner: " + newValue);
            };
            room.OnDestroyEntity += entity => Console.WriteLine("Destroyed entity " + entity.Id + " of type " + entity.AssetId + " at " + entity.Position);
            room.OnRPC[Consts.WELCOME] += rpcArgs => Console.WriteLine("RPC " + Consts.WELCOME + ": " + rpcArgs[0].String);
            service.JoinRoom(room, session);
            Pump(service, () => status != null);
            if (status != ksBaseRoom.ConnectStatus.SUCCESS)
                return 1;
            room.CallRPC(Consts.GREET, "example client");
            service.InputMarshaller.SetAxis(BallController.HORIZONTAL, 1f);
            for (float time = 0f; time < seconds; time += STEP)
            {
                service.Update(STEP, STEP);
                Thread.Sleep((int)(STEP * 1000));
                if ((int)(time / 0.5f) != (int)((time + STEP) / 0.5f))
                {
                    foreach (ksEntity entity in room.Entities)
                        Console.WriteLine("Entity " + entity.Id + " at " + entity.Position + (entity.Predictor != null ? " by " + entity.Predictor.GetType().Name : ""));
                }
            }
            service.LeaveRoom(room);
            Pump(service, () => disconnected);
            service.Disconnect();
            return 0;
        }
    }
}
