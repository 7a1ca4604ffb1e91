/*
 * One test for each job in ../shared/JOBS.md that runs without a modal dialog, through
 * Program.Main or MainForm as the program joins them, plus the exit codes of the scripted run.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DataPngInstaller.Tests
{
    /// <summary>
    /// Each test builds its own Sandbox, so temp folders never overlap, and runs the program
    /// through Sandbox.Main, which fills s.Output with the captured console text only after the
    /// call returns.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Three entries share the "DataPng/" root at depths one to three, and the tests expect
        /// that root to be stripped, so a.png lands directly in the target folder and c.png in
        /// sub/deep.
        /// </summary>
        private static readonly string[] Archive = { "DataPng/a.png=A", "DataPng/sub/b.png=B", "DataPng/sub/deep/c.png=C" };

        [Fact]
        public void HeadlessInstallStripsRootAndWritesLogWithoutBom()
        {
            using (var s = new Sandbox())
            {
                var log = Path.Combine(s.Root, "run.log");
                // Exit code 0 means success; --log asks the program to also write what it prints
                // to the given file.
                Assert.Equal(0, s.Main("--headless", "--install", "--zip=" + s.Zip(Archive), "--dir=" + s.Game, "--log=" + log));
                Assert.Equal("A", File.ReadAllText(Path.Combine(s.Target, "a.png")));
                Assert.Equal("C", File.ReadAllText(Path.Combine(s.Target, "sub", "deep", "c.png")));
                Assert.Contains("安装完成。", s.Output);
                var bytes = File.ReadAllBytes(log);
                // 0xEF is the first byte of a UTF-8 byte order mark, so this checks that the log
                // starts without one.
                Assert.NotEqual(0xEF, bytes[0]);
                // Decoding with a BOM-less UTF-8 encoding and comparing against the captured
                // output shows the log holds exactly what was printed.
                Assert.Equal(s.Output, new UTF8Encoding(false).GetString(bytes));
            }
        }

        [Fact]
        public void InspectListsFirstTwelveNamesAndWritesNothing()
        {
            using (var s = new Sandbox())
            {
                // Thirteen one-byte entries, f00.png to f12.png, give a total of 13 B and one name
                // more than the listing shows.
                var zip = s.Zip(Enumerable.Range(0, 13).Select(i => "DataPng/f" + i.ToString("00") + ".png=x").ToArray());
                Assert.Equal(0, s.Main("--inspect", "--zip=" + zip, "--dir=" + s.Game));
                Assert.Contains("压缩包内 13 个文件，共 13 B", s.Output);
                Assert.Contains("检测到压缩包根目录 \"DataPng/\"", s.Output);
                // Names are listed relative to the stripped root, indented by two spaces; f11 is
                // the twelfth and last listed, and the rest is replaced by "  ...".
                Assert.Contains("  f11.png", s.Output);
                Assert.DoesNotContain("f12.png", s.Output);
                Assert.Contains("  ...", s.Output);
                // Inspecting must leave the game folder untouched, so the target folder must not
                // have been created.
                Assert.False(Directory.Exists(s.Target));
            }
        }

        [Fact]
        public void UninstallRemovesOnlyArchiveFilesAndPrunesEmptyFolders()
        {
            using (var s = new Sandbox())
            {
                var zip = s.Zip(Archive);
                // --headless without --install is expected to install as well and return 0.
                Assert.Equal(0, s.Main("--headless", "--zip=" + zip, "--dir=" + s.Game));
                var mine = Path.Combine(s.Target, "sub", "mine.txt");
                // This file was never in the archive and sits in a folder the archive did create;
                // uninstall must keep it, which also keeps the sub folder alive.
                File.WriteAllText(mine, "keep");
                Assert.Equal(0, s.Main("--uninstall", "--zip=" + zip, "--dir=" + s.Game));
                Assert.True(File.Exists(mine));
                Assert.False(File.Exists(Path.Combine(s.Target, "a.png")));
                Assert.False(File.Exists(Path.Combine(s.Target, "sub", "b.png")));
                // sub/deep held only c.png, so once that file is removed the empty folder is
                // expected to be pruned.
                Assert.False(Directory.Exists(Path.Combine(s.Target, "sub", "deep")));
                // A second uninstall finds none of the three archive files, reports all three as
                // already absent, and still returns 0.
                Assert.Equal(0, s.Main("--uninstall", "--zip=" + zip, "--dir=" + s.Game));
                Assert.Contains("删除 0，本来就没有 3，失败 0", s.Output);
            }
        }

        /// <summary>
        /// Each row pairs a mode and a fault, set up below, with the exit code the program must
        /// return.
        /// </summary>
        [Theory]
        [InlineData("--headless", "no zip", 2)]
        [InlineData("--uninstall", "no zip", 2)]
        [InlineData("--headless", "no game folder", 3)]
        [InlineData("--headless", "target is a file", 4)]
        [InlineData("--headless", "empty zip", 6)]
        [InlineData("--headless", "a file fails", 7)]
        [InlineData("--headless", "not a zip", 9)]
        public void HeadlessExitCodesAndLogOnEveryPath(string mode, string fault, int code)
        {
            using (var s = new Sandbox())
            {
                // For "no zip" the path names a file that is never created; for "empty zip" the
                // archive holds only the directory entry "DataPng/" and no files.
                var zip = fault == "no zip" ? Path.Combine(s.Root, "none.zip") : s.Zip(fault == "empty zip" ? new[] { "DataPng/=" } : Archive);
                var dir = fault == "no game folder" ? Path.Combine(s.Root, "nowhere") : s.Game;
                if (fault == "not a zip") File.WriteAllText(zip, "not a zip");
                if (fault == "target is a file") File.WriteAllText(s.Target, "");
                // A directory named a.png makes writing that one file fail while the other entries
                // still extract, which the b.png check below confirms.
                if (fault == "a file fails") Directory.CreateDirectory(Path.Combine(s.Target, "a.png"));
                var log = Path.Combine(s.Root, "run.log");
                Assert.Equal(code, s.Main(mode, "--zip=" + zip, "--dir=" + dir, "--log=" + log));
                // On every path, failures included, the log file must match the printed output
                // exactly.
                Assert.Equal(s.Output, File.ReadAllText(log));
                if (fault == "a file fails") Assert.Equal("B", File.ReadAllText(Path.Combine(s.Target, "sub", "b.png")));
            }
        }

        [Fact]
        public void UiSmokeAndRenderWinOverUninstall()
        {
            using (var s = new Sandbox())
            {
                var zip = s.Zip(Archive);
                Assert.Equal(0, s.Main("--headless", "--zip=" + zip, "--dir=" + s.Game));
                var png = Path.Combine(s.Root, "ui.png");
                // With both --uninstall and --render, the render run is expected to win: the
                // window is drawn to a PNG and a.png stays installed.
                Assert.Equal(0, s.Main("--uninstall", "--render=" + png, "--zip=" + zip, "--dir=" + s.Game));
                // The smoke check counts 16 controls, so adding a control to the form or removing
                // one changes this expected text.
                Assert.Contains("ui-smoke ok controls=16", s.Output);
                Assert.Contains("ui-render saved", s.Output);
                Assert.True(File.Exists(png));
                Assert.True(File.Exists(Path.Combine(s.Target, "a.png")));
            }
        }

        [Fact]
        public void WindowInstallButtonExtractsAndShowsStatus()
        {
            // The form is built straight from parsed options, bypassing Program.Main, so the test
            // reads results from the form's controls rather than from the console.
            using (var s = new Sandbox())
            using (var form = new MainForm(CliOptions.Parse(new[] { "--dir=" + s.Game, "--zip=" + s.Zip(Archive) })))
            {
                form.Show();
                // DoEvents lets the shown form process its pending messages before its controls
                // are inspected.
                Application.DoEvents();
                // Single throws unless exactly one multiline text box exists; the test treats it
                // as the log view.
                var log = form.Controls.OfType<TextBox>().Single(t => t.Multiline);
                Assert.Contains("就绪。压缩包: ", log.Text);
                var install = form.Controls.OfType<Button>().Single(b => b.Text == "解压安装");
                install.PerformClick();
                // The button is expected to stay disabled while the install runs. The loop pumps
                // messages every 20 ms until the button is enabled again or 30 seconds pass; after
                // a timeout the asserts below still run.
                var until = DateTime.Now.AddSeconds(30);
                while (!install.Enabled && DateTime.Now < until)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                Assert.Equal("B", File.ReadAllText(Path.Combine(s.Target, "sub", "b.png")));
                // The status label sits inside a Panel, so it is searched there and not in
                // form.Controls directly.
                Assert.Contains(form.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Label>()), l => l.Text == "已解压");
                // After a successful install the button caption is expected to switch to its
                // reinstall/overwrite text.
                Assert.Equal("重新解压 / 覆盖", install.Text);
                Assert.Contains("完成，可以进游戏了。", log.Text);
            }
        }
    }
}
