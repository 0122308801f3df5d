// Does the editor's part for the editor tools: runs their [InitializeOnLoad] constructors, raises
// EditorApplication.update, opens a window with the login menu, logs in against a local service,
// and runs the config, file watcher, path, asset event, analytics and reflection tools once each.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEditor;
using UnityEngine;
using VALSANO.Reactor;
using VALSANO.Unity.Editor;

class ExampleLoginMenu : ksBaseLoginMenu<ExampleLoginMenu>, ksIMenu
{
    public static string Url;
    public Texture Icon { get { return null; } }
    protected override string ConsoleURL { get { return Url; } }
    protected override void Login() { ksEditorWebService.Login(Url + "login", m_email, m_password); }
    protected override ksAuthenticatedMenu GetNextMenu(ksWindow window) { return ScriptableObject.CreateInstance<ExampleMenu>(); }
}

class ExampleMenu : ksAuthenticatedMenu
{
    void OnEnable() { SetLoginMenu(typeof(ExampleLoginMenu)); }
}

class Program
{
    private string m_secret = "hidden";
    private static volatile bool s_analyticsReceived;

    static void Pump(Func<bool> done)
    {
        for (int i = 0; i < 500 && !done(); i++)
        {
            EditorApplication.RaiseUpdate();
            Thread.Sleep(10);
        }
    }

    static string Login(string email, string password)
    {
        string error = null;
        bool done = false;
        ksEditorWebService.RequestCallback callback = (response, e) => { error = e; done = true; };
        ksEditorWebService.OnLogin += callback;
        ksEditorWebService.Login(ExampleLoginMenu.Url + "login", email, password);
        Pump(() => done);
        ksEditorWebService.OnLogin -= callback;
        return error;
    }

    static void Serve(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); } catch (Exception) { return; }
            string request = new StreamReader(context.Request.InputStream).ReadToEnd();
            string answer;
            switch (context.Request.Url.AbsolutePath)
            {
                case "/login":
                    ksJSON json = ksJSON.Parse(request), reply = new ksJSON();
                    if ((string)json["password"] == "secret")
                    {
                        reply["id"] = 1;
                        reply["token"] = Guid.NewGuid().ToString();
                        reply["name"] = (string)json["email"];
                    }
                    else
                        reply["err"] = "Wrong password";
                    answer = reply.Print();
                    break;
                case "/track":
                    Console.WriteLine("listener received analytics: " + request);
                    s_analyticsReceived = true;
                    answer = "1";
                    break;
                default:
                    answer = "127.0.0.1";
                    break;
            }
            byte[] body = System.Text.Encoding.UTF8.GetBytes(answer);
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    static void Main()
    {
        int port = 18000 + new Random().Next(1000);
        ExampleLoginMenu.Url = "http://127.0.0.1:" + port + "/";
        Environment.SetEnvironmentVariable("VALSANO_ANALYTICS_URL", ExampleLoginMenu.Url + "track");
        Environment.SetEnvironmentVariable("VALSANO_IP_URL", ExampleLoginMenu.Url + "ip");
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(ExampleLoginMenu.Url);
        listener.Start();
        new Thread(() => Serve(listener)) { IsBackground = true }.Start();

        foreach (Type type in typeof(ksWindow).Assembly.GetTypes())
        {
            if (type.GetCustomAttribute<InitializeOnLoadAttribute>() != null)
            {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                Console.WriteLine("initialized " + type.Name);
            }
        }
        for (int i = 0; i < 3; i++)
            EditorApplication.RaiseUpdate();

        ksWindow window = ksWindow.Open(1, w => w.Menu = ScriptableObject.CreateInstance<ExampleMenu>());
        Event.current.type = EventType.Layout;
        window.Menu.Draw(window);
        Console.WriteLine("window menu: " + window.Menu.GetType().Name);

        Console.WriteLine("login with a wrong password: error = " + Login("dev@example.com", "wrong"));
        Console.WriteLine("login: error = " + (Login("dev@example.com", "secret") ?? "none") +
            ", IsLoggedIn = " + ksEditorWebService.IsLoggedIn + ", Email = " + ksEditorWebService.Email);
        ksEditorWebService.Logout(ExampleLoginMenu.Url + "logout");
        Console.WriteLine("after logout: IsLoggedIn = " + ksEditorWebService.IsLoggedIn);

        string dir = Path.Combine(Path.GetTempPath(), "valsano-example-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        string configPath = Path.Combine(dir, "config.json");
        KeyValueConfig config = KeyValueConfig.Get(configPath, false);
        config["port"] = port;
        config.Save();
        Console.WriteLine("config file: " + File.ReadAllText(configPath).Trim() + ", port = " + (int)KeyValueConfig.Get(configPath)["port"]);

        string watched = Path.Combine(dir, "watched.txt");
        File.WriteAllText(watched, "one");
        ManualResetEventSlim changed = new ManualResetEventSlim();
        ksFileWatcher watcher = new ksFileWatcher((s, e) => { Console.WriteLine("file watcher: " + e.ChangeType + " " + e.Name); changed.Set(); }, "*.txt", dir);
        watcher.Start();
        File.WriteAllText(watched, "two");
        changed.Wait(5000);
        watcher.Stop();

        string made = Path.Combine(dir, "made", "file.txt");
        Console.WriteLine("create folder: " + ksPathUtils.Create(made));
        File.WriteAllText(made, "made");
        Console.WriteLine("copy: " + ksPathUtils.CopyFiles(Path.Combine(dir, "made"), Path.Combine(dir, "copy")));
        Console.WriteLine("move: " + ksPathUtils.Move(Path.Combine(dir, "copy", "file.txt"), Path.Combine(dir, "moved.txt")));
        Console.WriteLine("delete: " + ksPathUtils.Delete(Path.Combine(dir, "made"), true));
        string zip = Path.Combine(dir, "archive.zip");
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            archive.CreateEntryFromFile(watched, "inside/watched.txt");
        ksPathUtils.Unzip(zip, Path.Combine(dir, "unzipped"));
        Console.WriteLine("unzipped: " + File.ReadAllText(Path.Combine(dir, "unzipped", "inside", "watched.txt")));

        ksEditorEvents.OnNewAssets += paths => Console.WriteLine("new assets: " + string.Join(", ", paths));
        AssetPostprocessor.PostprocessAllAssets(new[] { "Assets/new.txt" }, new string[0], new string[0], new string[0]);

        ksAnalytics.Get().TrackEvent(ksAnalytics.Events.INSTALL);
        Pump(() => s_analyticsReceived);

        Program program = new Program();
        ksReflectionObject field = new ksReflectionObject(program).GetField("m_secret");
        Console.WriteLine("reflection: read " + field.GetValue());
        field.SetValue("changed");
        Console.WriteLine("reflection: set to " + program.m_secret);

        listener.Stop();
        Directory.Delete(dir, true);
    }
}
