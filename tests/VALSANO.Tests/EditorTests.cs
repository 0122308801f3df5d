using System.IO;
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
        }

        [Fact]
        public void ReflectionObjectReadsAndSetsAPrivateField()
        {
            Target target = new Target();
            ksReflectionObject field = new ksReflectionObject(target).GetField("m_secret");
            Assert.Equal(3, (int)field.GetValue());
            field.SetValue(7);
            Assert.Equal(7, target.Secret);
        }
    }
}
