/*
 * Test helper: a temp folder per test holding a game folder with ROB RUN.exe, zips made from
 * "name=content" strings, and Program.Main called as the command line would call it, with what it
 * prints captured in Output. Tests run one at a time, since Main writes to the shared console.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataPngInstaller.Tests
{
    internal sealed class Sandbox : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "datapng-test-" + Guid.NewGuid().ToString("N"));
        public string Output;

        public Sandbox()
        {
            Directory.CreateDirectory(Game);
            File.WriteAllText(Path.Combine(Game, Program.GameExe), "");
        }

        public string Game { get { return Path.Combine(Root, "game"); } }

        public string Target { get { return Path.Combine(Game, Program.TargetFolder); } }

        public string Zip(params string[] entries)
        {
            var path = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".zip");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var e in entries)
                {
                    var eq = e.IndexOf('=');
                    using (var w = new StreamWriter(zip.CreateEntry(e.Substring(0, eq)).Open()))
                    {
                        w.Write(e.Substring(eq + 1));
                    }
                }
            }
            return path;
        }

        public int Main(params string[] args)
        {
            var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            var console = Console.Out;
            var captured = new StringWriter();
            Console.SetOut(captured);
            try
            {
                return (int)main.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
                Output = captured.ToString();
            }
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
