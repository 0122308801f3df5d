using System;
using System.IO;
using System.Net;
using System.Threading;
using UnityEditor;
using VALSANO.Reactor;
using VALSANO.Unity.Editor;
using Xunit;

namespace VALSANO.Tests
{
    public class EditorTests
    {
        private class Target
        {
            private int m_secret = 3;
            public int Secret { get { return m_secret; } }
        }

        private class Named
        {
            private static readonly string s_default = "none";
            public string Name = s_default;
            public Named() { }
            public Named(string name) { Name = name; }
        }

        private static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "valsano-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void KeyValueConfigReadsBackWhatWasSaved()
        {
            string path = Path.Combine(TempDir(), "settings.json");
            KeyValueConfig config = KeyValueConfig.Get(path, false);
            config["port"] = 8000;
            config["host"] = "localhost";
            config.Save();

            File.SetLastWriteTimeUtc(path, System.DateTime.UtcNow.AddSeconds(5));
            string text = File.ReadAllText(path);
            Assert.Contains("8000", text);
            KeyValueConfig again = KeyValueConfig.Get(path);
            Assert.Equal(8000, (int)again["port"]);
            Assert.Equal("localhost", (string)again["host"]);
        }

        [Fact]
        public void PathUtilsCopiesAndMovesFiles()
        {
            string from = TempDir(), to = TempDir();
            File.WriteAllText(Path.Combine(from, "a.txt"), "a");
            File.WriteAllText(Path.Combine(from, "b.cs"), "b");

            Assert.True(ksPathUtils.CopyFiles(from, to, new[] { ".txt" }));
            Assert.True(File.Exists(Path.Combine(to, "a.txt")));
            Assert.False(File.Exists(Path.Combine(to, "b.cs")));

            string moved = Path.Combine(to, "moved.txt");
            Assert.True(ksPathUtils.Move(Path.Combine(to, "a.txt"), moved));
            Assert.False(File.Exists(Path.Combine(to, "a.txt")));
            Assert.Equal("a", File.ReadAllText(moved));

            Assert.Equal(Path.Combine("My Scripts", "a.cs"), ksPathUtils.MakeRelative("Assets/My Scripts/a.cs", "Assets/"));
        }

        [Fact]
        public void ReflectionObjectReadsAndSetsAPrivateField()
        {
            Target target = new Target();
            ksReflectionObject field = new ksReflectionObject(target).GetField("m_secret");
            Assert.Equal(3, (int)field.GetValue());
            field.SetValue(7);
            Assert.Equal(7, target.Secret);

            // A type initializer is no candidate, and null fits a reference-type parameter.
            Assert.IsType<Named>(new ksReflectionObject(typeof(Named)).Construct().GetValue());
            Named named = (Named)new ksReflectionObject(typeof(Named)).Construct(new object[] { null }).GetValue();
            Assert.Null(named.Name);
        }
    
        [Fact]
        public void FileWatcherReportsAChangedFile()
        {
            string dir = TempDir();
            string file = Path.Combine(dir, "watched.txt");
            File.WriteAllText(file, "one");
            ManualResetEventSlim changed = new ManualResetEventSlim();
            ksFileWatcher watcher = new ksFileWatcher((sender, e) => { if (e.FullPath == file) changed.Set(); }, "*.txt", dir);
            watcher.Start();
            File.WriteAllText(file, "two");
            Assert.True(changed.Wait(5000));
            watcher.Stop();
        }

        /// <summary>
        /// A local HTTP service on root: each request's path and body are handed to answer, and
        /// what it returns is the reply.
        /// </summary>
        private static HttpListener StartListener(string root, Func<string, string, string> answer)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(root);
            listener.Start();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    string request = new StreamReader(context.Request.InputStream).ReadToEnd();
                    byte[] body = System.Text.Encoding.UTF8.GetBytes(answer(context.Request.Url.AbsolutePath, request));
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        /// <summary>Raises the editor's update, as each frame does, until done or five seconds pass.</summary>
        private static void PumpUpdates(Func<bool> done)
        {
            for (int i = 0; i < 500 && !done(); i++)
            {
                EditorApplication.RaiseUpdate();
                Thread.Sleep(10);
            }
        }

        /// <summary>The login service's answer: the right password gets a token, another an error.</summary>
        private static string LoginReply(string path, string body)
        {
            ksJSON request = ksJSON.Parse(body);
            ksJSON reply = new ksJSON();
            if ((string)request["password"] == "right")
            {
                reply["id"] = 4;
                reply["token"] = "token-for-" + (string)request["email"];
                reply["name"] = "tester";
            }
            else
                reply["err"] = "Wrong password";
            return reply.Print();
        }

        private static string LoginAndWait(string url, string password)
        {
            string error = null;
            bool done = false;
            ksEditorWebService.RequestCallback callback = (response, e) => { error = e; done = true; };
            ksEditorWebService.OnLogin += callback;
            ksEditorWebService.Login(url, "a@b.c", password);
            PumpUpdates(() => done);
            ksEditorWebService.OnLogin -= callback;
            Assert.True(done);
            return error;
        }

        [Fact]
        public void LoginGetsATokenAndAWrongPasswordGetsTheError()
        {
            string url = "http://127.0.0.1:" + new Random().Next(20000, 40000) + "/login/";
            using (HttpListener listener = StartListener(url, LoginReply))
            {
                Assert.Equal("Wrong password", LoginAndWait(url, "wrong"));
                Assert.False(ksEditorWebService.IsLoggedIn);

                Assert.Null(LoginAndWait(url, "right"));
                Assert.True(ksEditorWebService.IsLoggedIn);
                Assert.Equal("token-for-a@b.c", ksEditorWebService.Token);
                ksEditorWebService.Logout(null);
                Assert.False(ksEditorWebService.IsLoggedIn);
            }
        }

        [Fact]
        public void AnalyticsEventReachesTheConfiguredListener()
        {
            string root = "http://127.0.0.1:" + new Random().Next(40001, 60000) + "/";
            Environment.SetEnvironmentVariable("VALSANO_ANALYTICS_URL", root + "track");
            Environment.SetEnvironmentVariable("VALSANO_IP_URL", root + "ip");
            string received = null;
            Func<string, string, string> answer = (path, body) =>
            {
                if (path != "/track")
                    return "127.0.0.1";
                received = body;
                return "1";
            };
            using (HttpListener listener = StartListener(root, answer))
            {
                ksAnalytics.Get().TrackEvent(ksAnalytics.Events.INSTALL);
                PumpUpdates(() => received != null);
            }
            Assert.NotNull(received);
            Assert.Contains("install", received);
        }
    }
}
