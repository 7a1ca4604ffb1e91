/*
 * The rules the jobs rest on: how Installer maps entries to paths, how CliOptions.Parse reads
 * the command line, and how DefaultGamePath.Find reaches a game through Steam's registry key.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace DataPngInstaller.Tests
{
    /// <summary>
    /// These tests call Installer, CliOptions and DefaultGamePath directly rather than going
    /// through Program.Main.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// In the first row the roots differ only in case and are still expected to be stripped. In
        /// the second the roots differ, so nothing is stripped. In the third, a.png has no folder,
        /// so nothing is stripped either.
        /// </summary>
        [Theory]
        [InlineData("DataPng/a.png", "datapng/sub/b.png", "sub/b.png")]
        [InlineData("one/a.png", "two/b.png", "two/b.png")]
        [InlineData("a.png", "sub/b.png", "sub/b.png")]
        public void SharedRootIsStrippedOnlyWhenEveryEntryHasIt(string first, string second, string lands)
        {
            using (var s = new Sandbox())
            {
                // new List<string>().Add serves as the log callback and keeps messages nobody
                // reads; only the return code and the landed file are checked.
                Assert.Equal(0, Installer.Install(s.Zip(first + "=1", second + "=2"), s.Game, new List<string>().Add));
                Assert.Equal("2", File.ReadAllText(Path.Combine(s.Target, lands)));
            }
        }

        [Fact]
        public void InstallSkipsEscapingEntriesAndOverwritesReadOnlyFiles()
        {
            using (var s = new Sandbox())
            {
                var old = Path.Combine(s.Target, "a.png");
                Directory.CreateDirectory(s.Target);
                File.WriteAllText(old, "old");
                // A read-only existing file must still be overwritten, and the read-only flag must
                // end up cleared.
                File.SetAttributes(old, FileAttributes.ReadOnly);
                var log = new List<string>();
                // "../x.dll" would resolve outside the target folder into the game folder. It is
                // expected to be skipped and counted as skipped, not failed, with the return code
                // still 0.
                Assert.Equal(0, Installer.Install(s.Zip("a.png=new", "../x.dll=X"), s.Game, log.Add));
                Assert.Equal("new", File.ReadAllText(old));
                Assert.Equal((FileAttributes)0, File.GetAttributes(old) & FileAttributes.ReadOnly);
                Assert.False(File.Exists(Path.Combine(s.Game, "x.dll")));
                Assert.Contains("解压完成: 成功 1，跳过 1，失败 0", log);
            }
        }

        /// <summary>
        /// Sizes below 1024 are shown in whole bytes, KB and MB with one decimal, and GB with two
        /// decimals; for example, 3221225472 = 3 × 1024³ gives "3.00 GB".
        /// </summary>
        [Theory]
        [InlineData(1023L, "1023 B")]
        [InlineData(1536L, "1.5 KB")]
        [InlineData(1572864L, "1.5 MB")]
        [InlineData(3221225472L, "3.00 GB")]
        public void HumanSizeUnits(long bytes, string text)
        {
            Assert.Equal(text, Installer.HumanSize(bytes));
        }

        [Fact]
        public void ParseIgnoresCaseLetsLaterFlagsWinAndStripsQuotes()
        {
            // Surrounding spaces and upper case on a flag are tolerated, and quotes around a value
            // are removed. --inspect alone is expected to imply Headless.
            var inspect = CliOptions.Parse(new[] { " --INSPECT ", "--Dir=\"/games/Rob Run\"", "--zip=z.zip" });
            Assert.True(inspect.Inspect && inspect.Headless);
            Assert.Equal("/games/Rob Run", inspect.GameDir);
            // --ui-smoke coming after --headless is expected to turn Headless off.
            var smoke = CliOptions.Parse(new[] { "--headless", "--ui-smoke", "--dir=g", "--zip=z.zip" });
            Assert.False(smoke.Headless);
            Assert.True(smoke.UiSmoke);
        }

        [Fact]
        public void FindReadsSteamLibrariesFromRegistry()
        {
            // This opens the real current-user Steam key; the SteamPath value is overwritten for
            // the test and restored in the finally block.
            using (var s = new Sandbox())
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam"))
            {
                var steam = Path.Combine(s.Root, "steam");
                var library = Path.Combine(s.Root, "library");
                var game = Path.Combine(library, "steamapps", "common", "Rob Run");
                Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
                Directory.CreateDirectory(game);
                File.WriteAllText(Path.Combine(game, Program.GameExe), "");
                // This is a minimal libraryfolders.vdf with one library. Backslashes are doubled
                // because the file's quoted strings treat a backslash as an escape, so the path
                // reads back intact.
                File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
                    "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library.Replace(@"\", @"\\") + "\"\n\t}\n}\n");
                var saved = key.GetValue("SteamPath");
                key.SetValue("SteamPath", steam);
                try
                {
                    // Separators are normalised because Find may return backslashed paths.
                    Assert.Equal(game, DefaultGamePath.Find().Replace('\\', Path.DirectorySeparatorChar));
                }
                finally
                {
                    // If there was no value before the test, it is deleted so the key is left as
                    // it was found.
                    if (saved == null) key.DeleteValue("SteamPath");
                    else key.SetValue("SteamPath", saved);
                }
            }
        }
    }
}
