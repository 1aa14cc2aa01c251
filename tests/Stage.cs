using System;
using System.IO;
using System.Threading;
using Xunit;

// The tests share the emulated registry, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalnoVan.Tests
{
    /// <summary>
    /// A fresh folder for one test, and the stand-ins the test project builds beside itself.
    /// </summary>
    internal sealed class Stage : IDisposable
    {
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "jalnovan-" + Guid.NewGuid().ToString("N"));

        internal Stage() { Directory.CreateDirectory(Root); }

        internal string Folder(params string[] parts)
        {
            string path = Path.Combine(Root, Path.Combine(parts));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// A game folder holding the game stand-in as arma3_x64.exe.
        /// </summary>
        internal string Game()
        {
            string game = Folder("Arma 3");
            Stub("arma3_x64.exe", game, "arma3_x64.exe");
            return game;
        }

        internal static string Stub(string built, string folder, string name)
        {
            string target = Path.Combine(folder, name);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, built), target);
            return target;
        }

        /// <summary>
        /// The arguments a stand-in recorded beside itself, waiting for it to run.
        /// </summary>
        internal static string[] Recorded(string program)
        {
            string file = Path.ChangeExtension(program, ".args");
            for (int wait = 0; wait < 300; wait++, Thread.Sleep(100))
                try { if (File.Exists(file)) return File.ReadAllLines(file); }
                catch (IOException) { }
            throw new TimeoutException("The stand-in did not run: " + program);
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
