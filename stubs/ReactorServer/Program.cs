/*
 * Stand-in for the game server that hosts the server part's scripts; it is not that server. It
 * runs one room: it attaches the room, player and entity scripts of an assembly, steps time,
 * scripts and physics (over the native physics stand-in) at a fixed rate, and serves the client
 * part over TCP and RUDP in the protocol that the client part reads. Clusters, player
 * controllers, sync groups, physics queries and virtual players are not part of it.
 *
 * Usage: ReactorServer <settings.json | scripts.dll>
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using VALSANO.Reactor;

namespace ReactorServer
{
    public class Settings
    {
        public string Host = "127.0.0.1";
        public int TcpPort = 8000;
        public int RudpPort = 8001;
        public string Assembly;
        public string RoomType = "";
        public string Scene = "";
        /// <summary>The image id under which the room is listed by the web API.</summary>
        public uint Image = 1;
        public bool Physics = true;
        public int FramesPerSecond = 50;
        public string WebApiUrl;
        public string WebApiKey = "";
        public string WebApiSecret = "";
        /// <summary>Entity type to the names of the entity script classes that it is spawned with.</summary>
        public Dictionary<string, List<string>> EntityScripts = new Dictionary<string, List<string>>();

        /// <summary>Reads a settings file; a relative assembly path is taken from the file's folder.</summary>
        public static Settings Load(string path)
        {
            Settings settings = new Settings();
            if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                settings.Assembly = path;
                return settings;
            }
            ksJSON json = ksJSON.Parse(File.ReadAllText(path));
            json.GetField("host", ref settings.Host);
            json.GetField("tcpPort", ref settings.TcpPort);
            json.GetField("rudpPort", ref settings.RudpPort);
            json.GetField("assembly", ref settings.Assembly);
            json.GetField("roomType", ref settings.RoomType);
            json.GetField("scene", ref settings.Scene);
            json.GetField("image", ref settings.Image);
            json.GetField("physics", ref settings.Physics);
            json.GetField("framesPerSecond", ref settings.FramesPerSecond);
            json.GetField("webApiUrl", ref settings.WebApiUrl);
            json.GetField("webApiKey", ref settings.WebApiKey);
            json.GetField("webApiSecret", ref settings.WebApiSecret);
            if (json.HasField("entityScripts"))
            {
                foreach (KeyValuePair<string, ksJSON> type in json["entityScripts"].Fields)
                {
                    List<string> scripts = new List<string>();
                    foreach (ksJSON script in type.Value.Array)
                        scripts.Add(script.String);
                    settings.EntityScripts[type.Key] = scripts;
                }
            }
            if (settings.Assembly != null && !Path.IsPathRooted(settings.Assembly))
                settings.Assembly = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), settings.Assembly);
            return settings;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: ReactorServer <settings.json | scripts.dll>");
                return 1;
            }
            Host host = new Host(Settings.Load(args[0]), Console.WriteLine);
            host.Start();
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            host.Stop();
            return 0;
        }
    }
}
