/*
 * Stand-in for the web service that the core's ksPlayerAPI and ksServerAPI and the client's
 * WebServerAPI.GetServers call; it is not that service. An HttpListener on the host and port of
 * its settings keeps players in memory (register, login with email, username or device id,
 * authenticate, logout, link and unlink), checks player sessions for game servers, and lists the
 * rooms that the game-server stand-in reports to it. Requests other than the room list carry Basic
 * authentication with the settings' key and secret, followed by the player id and session token
 * where a session is needed.
 *
 * Usage: WebAPI [settings.json]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using VALSANO.Reactor;

namespace WebAPI
{
    public class WebService
    {
        private class Player
        {
            public string Id;
            public string Email;
            public string Username;
            public string Password;
            public readonly HashSet<string> Devices = new HashSet<string>();
            public readonly HashSet<string> Tokens = new HashSet<string>();
        }

        public string Host = "127.0.0.1";
        public int Port = 8080;
        public string Key = "";
        public string Secret = "";
        private readonly List<Player> m_players = new List<Player>();
        /// <summary>Reported rooms by their address, as ksRoomInfo JSON.</summary>
        private readonly Dictionary<string, ksJSON> m_rooms = new Dictionary<string, ksJSON>();
        private HttpListener m_listener;

        public string Url { get { return "http://" + Host + ":" + Port; } }

        public static WebService Load(string path)
        {
            WebService service = new WebService();
            ksJSON json = ksJSON.Parse(File.ReadAllText(path));
            json.GetField("host", ref service.Host);
            json.GetField("port", ref service.Port);
            json.GetField("key", ref service.Key);
            json.GetField("secret", ref service.Secret);
            return service;
        }

        public void Start()
        {
            m_listener = new HttpListener();
            m_listener.Prefixes.Add(Url + "/");
            m_listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_listener.Close();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = m_listener.GetContext();
                    try
                    {
                        lock (m_players)
                            Handle(context);
                    }
                    catch (Exception e)
                    {
                        Reply(context, 400, e.Message, null);
                    }
                }
            }
            catch (Exception) { }
        }

        private void Handle(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            ksJSON request = body.Length > 0 ? ksJSON.Parse(body) : new ksJSON();
            string path = context.Request.Url.AbsolutePath;
            // The room list is public: the client asks for it without credentials.
            if (path.StartsWith("/v1/servers/") && context.Request.HttpMethod == "GET")
            {
                ksJSON list = new ksJSON(ksJSON.Types.ARRAY);
                foreach (ksJSON room in m_rooms.Values)
                {
                    if (path.EndsWith("/" + room["image"].UInt))
                    {
                        ksJSON item = new ksJSON();
                        item["summary"] = room;
                        list.Add(item);
                    }
                }
                Reply(context, 200, null, list);
                return;
            }
            string playerId, token;
            if (!Authorized(context.Request, out playerId, out token))
            {
                Reply(context, 401, "Wrong API key or secret", null);
                return;
            }
            switch (path)
            {
                case "/v1/server/rooms":
                    m_rooms[Field(request, "ip") + ":" + Field(request, "port")] = request;
                    Reply(context, 200, null, new ksJSON());
                    return;
                case "/v1/server/authenticatePlayer":
                    if (Session(Field(request, "playerId"), Field(request, "session")) == null)
                        Reply(context, 401, "Invalid session", null);
                    else
                        Reply(context, 200, null, new ksJSON());
                    return;
                case "/v1/player/register":
                    Register(context, request);
                    return;
                case "/v1/player/loginWithEmail":
                    Login(context, m_players.Find(p => p.Email == Field(request, "email") && p.Password == Field(request, "password")));
                    return;
                case "/v1/player/loginWithUsername":
                    Login(context, m_players.Find(p => p.Username == Field(request, "username") && p.Password == Field(request, "password")));
                    return;
                case "/v1/player/loginWithDeviceID":
                    string device = Field(request, "deviceType") + ":" + Field(request, "deviceId");
                    Player owner = m_players.Find(p => p.Devices.Contains(device));
                    if (owner == null && Field(request, "register") == "True")
                    {
                        owner = NewPlayer();
                        owner.Devices.Add(device);
                    }
                    Login(context, owner);
                    return;
            }
            Player player = Session(playerId, token);
            if (player == null)
            {
                Reply(context, 401, "No active session", null);
                return;
            }
            switch (path)
            {
                case "/v1/player/authenticate":
                    break;
                case "/v1/player/logout":
                    player.Tokens.Remove(token);
                    break;
                case "/v1/player/linkDeviceID":
                    string device = Field(request, "deviceType") + ":" + Field(request, "deviceId");
                    if (m_players.Exists(p => p != player && p.Devices.Contains(device)))
                    {
                        Reply(context, 409, "Device already linked", null);
                        return;
                    }
                    player.Devices.Add(device);
                    break;
                case "/v1/player/unlinkDeviceID":
                    player.Devices.Remove(Field(request, "deviceType") + ":" + Field(request, "deviceId"));
                    break;
                case "/v1/player/linkPassword":
                    if (Taken(request, player))
                    {
                        Reply(context, 409, "Email or username taken", null);
                        return;
                    }
                    player.Email = Field(request, "email");
                    player.Username = Field(request, "username");
                    player.Password = Field(request, "password");
                    break;
                case "/v1/player/unlinkPassword":
                    player.Email = player.Username = player.Password = null;
                    break;
                default:
                    Reply(context, 404, "Not found", null);
                    return;
            }
            ksJSON reply = new ksJSON();
            reply["playerId"] = player.Id;
            Reply(context, 200, null, reply);
        }

        /// <summary>Reads Basic key:secret[:playerId:token] and checks the key and secret.</summary>
        private bool Authorized(HttpListenerRequest request, out string playerId, out string token)
        {
            playerId = token = null;
            string header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic "))
                return false;
            string[] parts = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':');
            if (parts.Length >= 4)
            {
                playerId = parts[2];
                token = parts[3];
            }
            return parts.Length >= 2 && parts[0] == Key && parts[1] == Secret;
        }

        /// <summary>A field as text, empty when missing.</summary>
        private static string Field(ksJSON json, string name)
        {
            return json.IsObject && json.HasField(name) ? json[name].String : "";
        }

        private Player Session(string playerId, string token)
        {
            return m_players.Find(p => p.Id == playerId && token != null && p.Tokens.Contains(token));
        }

        private bool Taken(ksJSON request, Player except)
        {
            string email = Field(request, "email"), username = Field(request, "username");
            return m_players.Exists(p => p != except && ((!string.IsNullOrEmpty(email) && p.Email == email) || (!string.IsNullOrEmpty(username) && p.Username == username)));
        }

        private Player NewPlayer()
        {
            Player player = new Player { Id = (m_players.Count + 1).ToString() };
            m_players.Add(player);
            return player;
        }

        private void Register(HttpListenerContext context, ksJSON request)
        {
            if (string.IsNullOrEmpty(Field(request, "password")) || (string.IsNullOrEmpty(Field(request, "email")) && string.IsNullOrEmpty(Field(request, "username"))))
            {
                Reply(context, 400, "A password and an email or username are needed", null);
                return;
            }
            if (Taken(request, null))
            {
                Reply(context, 409, "Email or username taken", null);
                return;
            }
            Player player = NewPlayer();
            player.Email = Field(request, "email");
            player.Username = Field(request, "username");
            player.Password = Field(request, "password");
            ksJSON reply = new ksJSON();
            reply["playerId"] = player.Id;
            Reply(context, 200, null, reply);
        }

        private void Login(HttpListenerContext context, Player player)
        {
            if (player == null)
            {
                Reply(context, 401, "Wrong login", null);
                return;
            }
            string token = Guid.NewGuid().ToString("N");
            player.Tokens.Add(token);
            ksJSON reply = new ksJSON();
            reply["playerId"] = player.Id;
            reply["session"] = token;
            Reply(context, 200, null, reply);
        }

        private static void Reply(HttpListenerContext context, int status, string error, ksJSON json)
        {
            context.Response.StatusCode = status;
            if (error != null)
            {
                context.Response.StatusDescription = error;
                json = new ksJSON();
                json["error"] = error;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(json.Print(false, true));
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public static int Main(string[] args)
        {
            WebService service = Load(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json"));
            service.Start();
            Console.WriteLine("Web API on " + service.Url);
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            service.Stop();
            return 0;
        }
    }
}
