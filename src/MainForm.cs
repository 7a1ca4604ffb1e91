/*
 * Shows a fixed-size dark window where the user picks a game folder, then extracts or removes the
 * bundled zip's files through Installer while a timestamped log records each step. When the form
 * loads, the path comes from the command-line options or DefaultGamePath. RefreshState then
 * re-reads the disk to show whether the zip exists and whether the target folder already holds
 * files. Install and uninstall run on a background thread, and the _running flag and SetBusy stop
 * a second job from starting. A callback posted back to the UI thread clears both and refreshes
 * the status when the job ends.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace DataPngInstaller
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Palette shared by every control; Panel and PanelDark are two background shades, with
        /// PanelDark used behind the status box and the log.
        /// </summary>
        private static readonly Color Bg = Color.FromArgb(18, 19, 21);
        private static readonly Color Panel = Color.FromArgb(30, 31, 34);
        private static readonly Color PanelDark = Color.FromArgb(24, 25, 28);
        private static readonly Color Accent = Color.FromArgb(0xC6, 0xF2, 0x4E);
        private static readonly Color TextMain = Color.FromArgb(232, 233, 235);
        private static readonly Color TextDim = Color.FromArgb(138, 143, 152);
        private static readonly Color Danger = Color.FromArgb(255, 93, 93);

        /// <summary>
        /// Only ZipPath and GameDir are read from these options in this form.
        /// </summary>
        private readonly CliOptions _opt;
        private TextBox _path;
        private Label _state;
        private Label _stateSub;
        private Label _hint;
        private Button _install;
        private Button _uninstall;
        private Button _browse;
        private Button _find;
        private Button _copy;
        private Button _admin;
        private TextBox _log;
        /// <summary>
        /// Copied once from the options and then used by every status check and by both jobs.
        /// </summary>
        private string _zipPath;
        /// <summary>
        /// Set in DoInstall or DoUninstall and cleared in the callback that Run posts back, so it
        /// is only touched on the UI thread.
        /// </summary>
        private bool _running;

        public MainForm(CliOptions opt)
        {
            _opt = opt;
            _zipPath = opt.ZipPath;
            BuildUi();
            // Runs in this order so that RefreshState reads the path InitPath has just filled in,
            // after the first log line.
            Load += delegate
            {
                InitPath();
                Log("就绪。压缩包: " + _zipPath);
                RefreshState();
            };
        }

        private void BuildUi()
        {
            Text = Program.AppTitle + " v" + Program.AppVersion;
            BackColor = Bg;
            ForeColor = TextMain;
            Font = new Font("Microsoft YaHei UI", 9f);
            ClientSize = new Size(880, 604);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;

            var title = new Label { Text = Program.AppTitle, Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold), ForeColor = TextMain, AutoSize = true, Location = new Point(28, 22) };
            var sub = new Label { Text = "把 DataPng.zip 解压进游戏目录，仅供本机使用。", ForeColor = TextDim, AutoSize = true, Location = new Point(30, 56) };
            // The right-edge position depends on ClientSize being set above; with a width of 880
            // the label sits at x = 802.
            var tag = new Label { Text = "v" + Program.AppVersion, Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold), ForeColor = Accent, AutoSize = true, Location = new Point(ClientSize.Width - 78, 24) };
            Controls.Add(title);
            Controls.Add(sub);
            Controls.Add(tag);

            var sep = new Panel { BackColor = Color.FromArgb(46, 48, 52), Location = new Point(28, 88), Size = new Size(ClientSize.Width - 56, 1) };
            Controls.Add(sep);

            var pathLabel = new Label { Text = "游戏安装目录", ForeColor = TextDim, AutoSize = true, Location = new Point(30, 108) };
            Controls.Add(pathLabel);

            _path = new TextBox { Location = new Point(30, 132), Size = new Size(ClientSize.Width - 250, 26), BackColor = Panel, ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 10f) };
            Controls.Add(_path);

            _browse = MakeButton("浏览...", 760, 130, 90, 30, Panel, TextMain);
            _browse.Click += delegate { Browse(); };
            _find = MakeButton("自动查找", 640, 130, 110, 30, Panel, TextMain);
            // When nothing is found the typed path is left as it was and only a log line is
            // written.
            _find.Click += delegate
            {
                var found = DefaultGamePath.Find();
                if (found != null)
                {
                    _path.Text = found;
                    Log("自动定位: " + found);
                    RefreshState();
                }
                else
                {
                    Log("没有找到游戏目录，请手动选择。");
                }
            };

            // The two state labels are added to this panel, so their locations are relative to it
            // rather than to the form.
            var statusPanel = new Panel { Location = new Point(30, 176), Size = new Size(ClientSize.Width - 60, 74), BackColor = PanelDark };
            Controls.Add(statusPanel);
            _state = new Label { Text = "未安装", ForeColor = TextMain, Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold), AutoSize = true, Location = new Point(16, 12) };
            _stateSub = new Label { Text = "", ForeColor = TextDim, AutoSize = true, Location = new Point(16, 40) };
            statusPanel.Controls.Add(_state);
            statusPanel.Controls.Add(_stateSub);

            _install = MakeButton("解压安装", 30, 266, 480, 52, Accent, Color.FromArgb(22, 24, 20));
            _install.Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold);
            _install.Click += delegate { DoInstall(); };

            _uninstall = MakeButton("卸载删除", 526, 266, ClientSize.Width - 556, 52, Panel, TextMain);
            _uninstall.Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
            _uninstall.Click += delegate { DoUninstall(); };

            _hint = new Label { Text = "安装前请先退出游戏。", ForeColor = TextDim, AutoSize = true, Location = new Point(32, 328) };
            Controls.Add(_hint);

            var logLabel = new Label { Text = "运行日志", ForeColor = TextDim, AutoSize = true, Location = new Point(30, 356) };
            Controls.Add(logLabel);

            _log = new TextBox
            {
                Location = new Point(30, 380),
                Size = new Size(ClientSize.Width - 60, 152),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true,
                BackColor = PanelDark,
                ForeColor = Color.FromArgb(196, 200, 206),
                BorderStyle = BorderStyle.None,
                Font = new Font("Consolas", 9f),
                WordWrap = true
            };
            Controls.Add(_log);

            _copy = MakeButton("复制日志", ClientSize.Width - 120, 548, 90, 28, Panel, TextDim);
            _copy.Click += delegate
            {
                // Any clipboard failure is swallowed silently, and in that case the confirmation
                // line is not logged.
                try
                {
                    Clipboard.SetText(_log.Text);
                    Log("日志已复制。");
                }
                catch { }
            };

            // The caption, colour and enabled state are fixed at build time from Program.IsAdmin,
            // and the actual restart is left to Program.RelaunchAsAdmin.
            _admin = MakeButton(Program.IsAdmin ? "管理员: 是" : "以管理员重启", 30, 548, 150, 28, Panel, Program.IsAdmin ? TextDim : Accent);
            _admin.Enabled = !Program.IsAdmin;
            _admin.Click += delegate { Program.RelaunchAsAdmin(); };
        }

        /// <summary>
        /// Adds the new button to the form's Controls itself, so callers only keep the returned
        /// reference for wiring up events.
        /// </summary>
        private Button MakeButton(string text, int x, int y, int w, int h, Color back, Color fore)
        {
            var b = new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(w, h),
                FlatStyle = FlatStyle.Flat,
                BackColor = back,
                ForeColor = fore,
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderSize = 0;
            Controls.Add(b);
            return b;
        }

        private void InitPath()
        {
            // An explicit GameDir wins over the search, and an empty string counts as absent. If
            // the search also returns null, a fixed fallback path is shown.
            var def = string.IsNullOrEmpty(_opt.GameDir) ? DefaultGamePath.Find() : _opt.GameDir;
            _path.Text = def ?? Program.DefaultGameDir;
        }

        private void Browse()
        {
            using (var dlg = new FolderBrowserDialog { Description = "选择游戏目录（包含 ROB RUN.exe 的文件夹）" })
            {
                var cur = _path.Text;
                // Preselects the current text only when it names an existing folder, so a stale or
                // typed path is not handed to the dialog.
                if (Directory.Exists(cur))
                {
                    dlg.SelectedPath = cur;
                }
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _path.Text = dlg.SelectedPath;
                    Log("已选目录: " + dlg.SelectedPath);
                    RefreshState();
                }
            }
        }

        /// <summary>
        /// Recomputes everything from disk on each call. A missing zip returns early and leaves the
        /// install button caption unchanged. Otherwise any file in any subfolder of the target
        /// counts as extracted.
        /// </summary>
        private void RefreshState()
        {
            var dir = _path.Text.Trim();
            var target = Installer.TargetDir(dir);
            // This check only affects the wording in the not-extracted branch and never blocks
            // install.
            bool gameOk = Directory.Exists(dir) &&
                          File.Exists(Path.Combine(dir, Program.GameExe));

            if (!File.Exists(_zipPath))
            {
                _state.Text = "缺少压缩包";
                _state.ForeColor = Danger;
                _stateSub.Text = "请把 DataPng.zip 放在程序同目录: " + Path.GetDirectoryName(_zipPath);
                return;
            }

            if (Directory.Exists(target) &&
                Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories).Any())
            {
                // The files are enumerated a second time just to count them; for example, three
                // files in nested folders would show "target · 3 个文件".
                var n = Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories).Count();
                _state.Text = "已解压";
                _state.ForeColor = Accent;
                _stateSub.Text = target + " · " + n + " 个文件";
                _install.Text = "重新解压 / 覆盖";
            }
            else
            {
                _state.Text = "未解压";
                _state.ForeColor = TextMain;
                _stateSub.Text = (gameOk ? "游戏目录校验通过" : "目录里没找到 ROB RUN.exe") + " · 目标: " + target;
                _install.Text = "解压安装";
            }
        }

        private void DoInstall()
        {
            var dir = _path.Text.Trim();
            // Refreshing before the directory check updates the status even when the install is
            // refused.
            RefreshState();
            if (!Directory.Exists(dir))
            {
                Log("目录不存在: " + dir);
                return;
            }
            // Ignores a click while a job is still running; SetBusy normally disables the button
            // anyway.
            if (_running) { return; }
            _running = true;
            SetBusy(true);
            Log("");
            Log("—— 开始安装 ——");

            Run(delegate
            {
                // Log is passed as the progress callback and runs on the worker thread, so it
                // relies on Log marshalling itself to the UI. A return code of 0 is treated as
                // success and any other value is reported.
                int code = Installer.Install(_zipPath, dir, Log);
                Log(code == 0 ? "完成，可以进游戏了。" : "未完成，错误码 " + code);
            });
        }

        private void DoUninstall()
        {
            var dir = _path.Text.Trim();
            if (!Directory.Exists(dir))
            {
                Log("目录不存在: " + dir);
                return;
            }
            // The confirmation comes before the busy guard, so the dialog can still appear while a
            // job is running, but it then has no effect.
            var confirm = MessageBox.Show(this,
                "将删除 DataPng 里由压缩包解出的文件，继续？", "确认卸载",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (confirm != DialogResult.OK) { return; }
            if (_running) { return; }
            _running = true;
            SetBusy(true);
            Log("");
            Log("—— 开始卸载 ——");
            Run(delegate
            {
                int code = Installer.Uninstall(_zipPath, dir, Log);
                Log(code == 0 ? "卸载完成。" : "卸载未完成，错误码 " + code);
            });
        }

        /// <summary>
        /// Runs the job on a background thread so it does not keep the process alive after the
        /// window closes. Exceptions from the job are logged instead of crashing the process. The
        /// finally block posts the reset back to the UI thread, so the buttons come back after both
        /// success and failure; once the window is closed there is nothing left to reset.
        /// </summary>
        private void Run(Action work)
        {
            var th = new Thread(delegate ()
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    Log("异常: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        BeginInvoke(new Action(delegate
                        {
                            _running = false;
                            SetBusy(false);
                            RefreshState();
                        }));
                    }
                    catch (InvalidOperationException) { }
                }
            });
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Leaves the copy and administrator buttons enabled while a job runs.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _install.Enabled = !busy;
            _uninstall.Enabled = !busy;
            _browse.Enabled = !busy;
            _find.Enabled = !busy;
            _hint.Text = busy ? "正在处理，请稍候…" : "安装前请先退出游戏。";
        }

        private void Log(string msg)
        {
            // A call from the worker re-posts itself asynchronously, so the timestamp reflects
            // when the UI thread handles it rather than when it was requested. Once the window is
            // closed its handle is gone, and the worker's lines are dropped.
            if (InvokeRequired || !IsHandleCreated)
            {
                try { BeginInvoke(new Action<string>(Log), msg); } catch (InvalidOperationException) { }
                return;
            }
            // Produces lines such as "14:03:07  message" followed by a newline; an empty message
            // gives a line with only the time.
            var line = DateTime.Now.ToString("HH:mm:ss") + "  " + msg + Environment.NewLine;
            _log.AppendText(line);
        }
    }
}
