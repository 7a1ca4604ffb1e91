/*
 * Chooses from the command line between the window, a scripted run with no window, and a UI smoke
 * check, and hands the chosen archive path and game folder to Installer or MainForm.
 * CliOptions.Parse fills in defaults before Main branches, so every mode gets both paths. The
 * smoke check takes precedence over headless mode. A headless run returns Installer's code, while
 * the window always returns 0. Helpers for checking admin rights and for relaunching with
 * elevation also live here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace DataPngInstaller
{
    internal static class Program
    {
        public const string AppTitle = "DataPng 安装器";
        public const string AppVersion = "1.0";
        public const string ZipName = "DataPng.zip";
        public const string TargetFolder = "DataPng";
        public const string GameExe = "ROB RUN.exe";
        /// <summary>
        /// Last-resort game folder, used by CliOptions.Parse and MainForm only when
        /// DefaultGamePath.Find locates nothing. It is DefaultGamePath.Fallback.
        /// </summary>
        public const string DefaultGameDir = DefaultGamePath.Fallback;

        [STAThread]
        private static int Main(string[] args)
        {
            var opt = CliOptions.Parse(args);
            // Checked before Headless, so a smoke or render run never installs anything, even if
            // --uninstall or --inspect also appeared.
            if (opt.UiSmoke)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (var f = new MainForm(opt))
                {
                    // 强制创建句柄，排除「控件树构建期就炸」这类隐性故障。
                    var _ = f.Handle;
                    Console.WriteLine("ui-smoke ok controls=" + f.Controls.Count +
                        " client=" + f.ClientSize);
                    if (!string.IsNullOrEmpty(opt.RenderPath))
                    {
                        // 经由 WM_PRINT 让窗口把自己画进位图。
                        f.Show();
                        Application.DoEvents();
                        f.Refresh();
                        Application.DoEvents();
                        using (var bmp = new System.Drawing.Bitmap(f.Width, f.Height))
                        {
                            f.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height));
                            bmp.Save(opt.RenderPath, System.Drawing.Imaging.ImageFormat.Png);
                        }
                        Console.WriteLine("ui-render saved");
                    }
                }
                // Returns without entering a message loop, and the using block disposes the form.
                return 0;
            }
            if (opt.Headless)
            {
                return RunHeadless(opt);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(opt));
            return 0;
        }

        /// <summary>
        /// Runs one Installer action and echoes each message both to the console and to a buffer.
        /// Codes are 0 for success, 2 for a missing zip, 3 for a missing game folder, 4 or 5 when
        /// the target can't be created or written, 6 for an empty zip, 7 when some files failed,
        /// and 9 when an exception escapes.
        /// </summary>
        private static int RunHeadless(CliOptions opt)
        {
            var log = new List<string>();
            Action<string> say = s => { log.Add(s); Console.WriteLine(s); };
            int code;
            try
            {
                // Uninstall wins over Inspect, and Inspect wins over Install, when several flags
                // were given.
                if (opt.Uninstall) code = Installer.Uninstall(opt.ZipPath, opt.GameDir, say);
                else if (opt.Inspect) code = Installer.Inspect(opt.ZipPath, opt.GameDir, say);
                else code = Installer.Install(opt.ZipPath, opt.GameDir, say);
            }
            catch (Exception e)
            {
                say("失败: " + e.Message);
                code = 9;
            }
            // The buffered log is written only after the action ends, even after an exception, as
            // UTF-8 without a byte-order mark. A failure to write it is ignored and leaves the
            // exit code unchanged.
            if (!string.IsNullOrEmpty(opt.LogPath))
            {
                try { File.WriteAllLines(opt.LogPath, log, new UTF8Encoding(false)); } catch { }
            }
            return code;
        }

        /// <summary>
        /// The default archive sits beside the running executable, whatever the current directory
        /// is.
        /// </summary>
        public static string ZipPath { get { return Path.Combine(AppDirectory, ZipName); } }

        public static string AppDirectory
        {
            get { return Path.GetDirectoryName(Application.ExecutablePath); }
        }

        /// <summary>
        /// Reports false instead of throwing when the current identity can't be checked.
        /// </summary>
        public static bool IsAdmin
        {
            get
            {
                try
                {
                    using (var id = WindowsIdentity.GetCurrent())
                    {
                        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
                    }
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Starts a second copy through the shell's runas verb, which asks Windows for elevation,
        /// and then exits this one. The copy gets this one's arguments, each quoted, with quotes
        /// inside dropped and a trailing backslash doubled so it can't escape the closing quote.
        /// If the start throws, the exception is swallowed and the current instance keeps running.
        /// </summary>
        public static void RelaunchAsAdmin()
        {
            try
            {
                var psi = new ProcessStartInfo(Application.ExecutablePath)
                {
                    Arguments = string.Join(" ", Environment.GetCommandLineArgs().Skip(1)
                        .Select(a => a.Replace("\"", ""))
                        .Select(a => "\"" + a + (a.EndsWith("\\") ? "\\" : "") + "\"")),
                    UseShellExecute = true,
                    Verb = "runas"
                };
                Process.Start(psi);
                Application.Exit();
            }
            catch { }
        }
    }

    internal sealed class CliOptions
    {
        public bool UiSmoke;
        public bool Headless;
        public bool Uninstall;
        public bool Inspect;
        public string GameDir;
        public string ZipPath;
        public string LogPath;
        public string RenderPath;

        /// <summary>
        /// Each argument is trimmed and matched ignoring case. Unknown arguments and --install
        /// change nothing. Later flags can undo earlier ones: --headless followed by --ui-smoke
        /// ends with Headless false. Path options strip surrounding quotes, so --dir="C:\Games\X"
        /// gives C:\Games\X.
        /// </summary>
        public static CliOptions Parse(string[] args)
        {
            var o = new CliOptions();
            foreach (var raw in args)
            {
                var a = raw.Trim();
                if (a.Equals("--headless", StringComparison.OrdinalIgnoreCase)) o.Headless = true;
                else if (a.Equals("--ui-smoke", StringComparison.OrdinalIgnoreCase)) { o.UiSmoke = true; o.Headless = false; }
                else if (a.Equals("--install", StringComparison.OrdinalIgnoreCase)) { }
                else if (a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase)) { o.Uninstall = true; o.Headless = true; }
                else if (a.Equals("--inspect", StringComparison.OrdinalIgnoreCase)) { o.Inspect = true; o.Headless = true; }
                else if (a.StartsWith("--dir=", StringComparison.OrdinalIgnoreCase)) o.GameDir = a.Substring(6).Trim('"');
                else if (a.StartsWith("--zip=", StringComparison.OrdinalIgnoreCase)) o.ZipPath = a.Substring(6).Trim('"');
                else if (a.StartsWith("--log=", StringComparison.OrdinalIgnoreCase)) o.LogPath = a.Substring(6).Trim('"');
                else if (a.StartsWith("--render=", StringComparison.OrdinalIgnoreCase)) { o.RenderPath = a.Substring(9).Trim('"'); o.UiSmoke = true; }
            }
            if (string.IsNullOrEmpty(o.ZipPath)) o.ZipPath = Program.ZipPath;
            // Auto-detection comes first, then the fixed default, so GameDir is never empty after
            // parsing.
            if (string.IsNullOrEmpty(o.GameDir)) o.GameDir = DefaultGamePath.Find() ?? Program.DefaultGameDir;
            return o;
        }
    }
}
