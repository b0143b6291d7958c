/*
 * A three-page setup wizard: an options page, a progress page and a done page, shown one at a time
 * by ShowPage through the shared page index. The constructor works out the DPI scale and the
 * upgrade flag, then builds every page. Each later layout and text choice reads those two values.
 * The primary footer button sends control through OnPrimary. On page 0 that calls DoInstall, which
 * checks the directory and closes running instances. It then calls Installer.Install with a
 * callback that drives the progress bar. On page 2 it can launch the installed program before
 * closing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;

namespace DocPropSetup
{
    internal class SetupForm : Form
    {
        static readonly Color Accent = Color.FromArgb(37, 99, 235);
        static readonly Color AccentHover = Color.FromArgb(29, 78, 216);
        static readonly Color TextMain = Color.FromArgb(30, 41, 59);
        static readonly Color TextSub = Color.FromArgb(100, 116, 139);
        static readonly Color Border = Color.FromArgb(222, 226, 233);
        static readonly Color FooterBg = Color.FromArgb(246, 248, 251);
        static readonly Color OkColor = Color.FromArgb(22, 163, 74);

        /// <summary>
        /// Ratio of screen DPI to 96, set once in the constructor; at 144 DPI it is 1.5.
        /// </summary>
        readonly float scale;
        readonly Font fBase, fTitle, fHeader, fHeaderSub, fButton, fSmall;
        Panel pageOptions, pageProgress, pageDone;
        TextBox txtDir;
        CheckBox chkDesktop, chkMenu, chkRun;
        Button btnPrimary, btnCancel;
        ProgressBar bar;
        Label lblProgress;
        string headerTitle;
        /// <summary>
        /// Index of the visible page: 0 options, 1 progress, 2 done. OnPrimary dispatches on it.
        /// </summary>
        int page;
        /// <summary>
        /// True only when Installer reports a directory and that directory holds the program's exe.
        /// It switches the header, intro, button and done-page texts.
        /// </summary>
        readonly bool upgrade;

        /// <summary>
        /// Converts a 96-DPI layout value to pixels. At scale 1.25, S(15) = 18.75, which rounds to
        /// 19; at 1.5, S(620) = 930.
        /// </summary>
        int S(int v) { return (int)Math.Round(v * scale); }

        public SetupForm(string dirArg)
        {
            // Read before any layout, because every S call depends on it. AutoScaleMode.None below
            // keeps WinForms from scaling the pixel sizes a second time.
            using (Graphics g = CreateGraphics()) scale = g.DpiX / 96f;
            string font = "Microsoft YaHei UI";
            fBase = new Font(font, 9.5f);
            fSmall = new Font(font, 8.5f);
            fTitle = new Font(font, 13f, FontStyle.Bold);
            fHeader = new Font(font, 15f, FontStyle.Bold);
            fHeaderSub = new Font(font, 9f);
            fButton = new Font(font, 10f, FontStyle.Bold);

            string current = Installer.InstalledDir();
            // A leftover directory without the exe counts as a fresh install.
            upgrade = current != null && File.Exists(Path.Combine(current, "文档属性删除器.exe"));
            headerTitle = (upgrade ? "更新 " : "安装 ") + "文档属性删除器";

            Text = "文档属性删除器 1.1.0 安装程序";
            Font = fBase;
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Set before the footer and pages are built, since button positions and page widths
            // are computed from ClientSize.Width.
            ClientSize = new Size(S(620), S(440));
            BackColor = Color.White;
            // If icon extraction fails, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // header
            var header = new Panel { Dock = DockStyle.Top, Height = S(96) };
            header.Paint += PaintHeader;

            // footer
            var footer = new Panel { Dock = DockStyle.Bottom, Height = S(64), BackColor = FooterBg };
            footer.Paint += (s, e) =>
            {
                using (var pen = new Pen(Border)) e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };
            btnPrimary = new Button
            {
                Size = new Size(S(120), S(36)),
                Font = fButton,
                Cursor = Cursors.Hand,
            };
            btnPrimary.FlatStyle = FlatStyle.Flat;
            btnPrimary.BackColor = Accent;
            btnPrimary.ForeColor = Color.White;
            btnPrimary.FlatAppearance.BorderSize = 0;
            btnPrimary.FlatAppearance.MouseOverBackColor = AccentHover;
            // Right-aligned: client width minus a 24 margin minus the button width. Cancel sits 12
            // further left.
            btnPrimary.Location = new Point(ClientSize.Width - S(24) - btnPrimary.Width, S(14));
            btnPrimary.Click += (s, e) => OnPrimary();

            btnCancel = new Button
            {
                Text = "取消",
                Size = new Size(S(96), S(36)),
                Cursor = Cursors.Hand,
                ForeColor = TextMain,
                BackColor = Color.White,
            };
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.FlatAppearance.BorderColor = Border;
            btnCancel.Location = new Point(btnPrimary.Left - S(12) - btnCancel.Width, S(14));
            btnCancel.Click += (s, e) => Close();

            footer.Controls.Add(btnPrimary);
            footer.Controls.Add(btnCancel);

            // pages
            BuildOptionsPage(dirArg ?? current ?? Installer.DefaultDir);
            BuildProgressPage();
            BuildDonePage();
            // WinForms docks controls added later first, so the header and footer, added last,
            // claim the top and bottom edges. The Fill pages then take the space between them.
            Controls.Add(pageOptions);
            Controls.Add(pageProgress);
            Controls.Add(pageDone);
            Controls.Add(footer);
            Controls.Add(header);
            // Called only after every page and button exists, because ShowPage touches all of
            // them.
            ShowPage(0);

            AcceptButton = btnPrimary;
            // Focus is given on Shown because a control cannot take focus before the window is
            // visible.
            Shown += (s, e) => btnPrimary.Focus();
        }

        /// <summary>
        /// Padding only affects docked children. Page builders position their children absolutely,
        /// with their own S(32) left offset.
        /// </summary>
        Panel NewPage()
        {
            return new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(S(32), S(22), S(32), S(10)),
            };
        }

        Label NewLabel(string text, Font font, Color color, int x, int y, int w, int h)
        {
            return new Label
            {
                Text = text,
                Font = font,
                ForeColor = color,
                Location = new Point(x, y),
                Size = new Size(w, h),
                BackColor = Color.Transparent,
            };
        }

        /// <summary>
        /// Lays controls out top to bottom, advancing y by fixed scaled steps after each row.
        /// </summary>
        void BuildOptionsPage(string dir)
        {
            pageOptions = NewPage();
            int x = S(32), w = ClientSize.Width - S(64), y = S(22);

            // The installed version is appended only when Installer returns one.
            string intro = upgrade
                ? "检测到电脑中已安装 文档属性删除器" + (Installer.InstalledVersion() != null ? " " + Installer.InstalledVersion() : "") + "，将更新到 1.1.0 版本。"
                : "一键清除 Word、Excel、PowerPoint、PDF 文档和 JPEG、PNG 图片中的作者、公司、编辑时间、GPS 位置等隐私信息。";
            pageOptions.Controls.Add(NewLabel(intro, fBase, TextSub, x, y, w, S(44)));
            y += S(58);

            pageOptions.Controls.Add(NewLabel("安装位置", new Font(fBase, FontStyle.Bold), TextMain, x, y, w, S(22)));
            y += S(28);
            var browse = new Button
            {
                Text = "浏览…",
                Size = new Size(S(84), S(30)),
                Cursor = Cursors.Hand,
                FlatStyle = FlatStyle.Flat,
                ForeColor = TextMain,
                BackColor = Color.White,
            };
            browse.FlatAppearance.BorderColor = Border;
            browse.Location = new Point(x + w - browse.Width, y - 1);
            // txtDir is assigned further down this method. The handler still works because it runs
            // only on a click, after construction has finished.
            browse.Click += (s, e) =>
            {
                using (var dlg = new FolderBrowserDialog
                {
                    Description = "选择安装位置",
                    SelectedPath = Directory.Exists(txtDir.Text) ? txtDir.Text : "",
                })
                {
                    // Choosing C:\Tools yields C:\Tools\文档属性删除器. Choosing a folder already named
                    // 文档属性删除器 keeps it unchanged.
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        // 用户选父目录时自动追加 文档属性删除器
                        txtDir.Text = Path.GetFileName(dlg.SelectedPath) == "文档属性删除器"
                            ? dlg.SelectedPath : Path.Combine(dlg.SelectedPath, "文档属性删除器");
                    }
                }
            };
            // Width leaves a 10-unit gap before the browse button on the same row.
            txtDir = new TextBox { Text = dir, Location = new Point(x, y + S(2)), Width = w - browse.Width - S(10), Font = fBase };
            pageOptions.Controls.Add(txtDir);
            pageOptions.Controls.Add(browse);
            y += S(48);

            pageOptions.Controls.Add(NewLabel("附加选项", new Font(fBase, FontStyle.Bold), TextMain, x, y, w, S(22)));
            y += S(30);
            chkDesktop = new CheckBox { Text = "创建桌面快捷方式", Checked = true, Location = new Point(x, y), AutoSize = true, ForeColor = TextMain };
            pageOptions.Controls.Add(chkDesktop);
            y += S(30);
            chkMenu = new CheckBox { Text = "在文件和文件夹的右键菜单中添加“清除文档属性”", Checked = true, Location = new Point(x, y), AutoSize = true, ForeColor = TextMain };
            pageOptions.Controls.Add(chkMenu);
            y += S(42);
            pageOptions.Controls.Add(NewLabel("仅为当前用户安装，无需管理员权限 · 占用空间不到 1 MB", fSmall, Color.FromArgb(148, 163, 184), x, y, w, S(20)));
        }

        void BuildProgressPage()
        {
            pageProgress = NewPage();
            int x = S(32), w = ClientSize.Width - S(64);
            // The text and value are replaced by the DoInstall progress callback.
            lblProgress = NewLabel("正在准备…", fBase, TextMain, x, S(80), w, S(24));
            // Default range is 0 to 100. A pct outside it makes the Value setter throw, which
            // DoInstall reports as an install failure.
            bar = new ProgressBar { Location = new Point(x, S(112)), Size = new Size(w, S(10)), Style = ProgressBarStyle.Continuous };
            pageProgress.Controls.Add(lblProgress);
            pageProgress.Controls.Add(bar);
        }

        void BuildDonePage()
        {
            pageDone = NewPage();
            int w = ClientSize.Width;

            // Centred using the form's client width, because the page has no size yet while it is
            // being built.
            var check = new Panel { Size = new Size(S(64), S(64)), Location = new Point((w - S(64)) / 2, S(28)) };
            check.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The circle is drawn to 63 so the antialiased edge stays inside the 64-pixel
                // panel. The tick is three points forming a short then long stroke.
                using (var brush = new SolidBrush(Color.FromArgb(220, 252, 231))) g.FillEllipse(brush, 0, 0, S(63), S(63));
                using (var pen = new Pen(OkColor, S(5)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(pen, new Point[] { new Point(S(19), S(33)), new Point(S(28), S(42)), new Point(S(45), S(23)) });
            };
            pageDone.Controls.Add(check);

            var title = NewLabel(upgrade ? "更新完成" : "安装完成", fTitle, TextMain, 0, S(104), w, S(30));
            title.TextAlign = ContentAlignment.MiddleCenter;
            pageDone.Controls.Add(title);
            var tip = NewLabel("可以从开始菜单、桌面快捷方式打开，\n也可以在文件上点击右键 →“清除文档属性”。", fBase, TextSub, 0, S(140), w, S(48));
            tip.TextAlign = ContentAlignment.TopCenter;
            pageDone.Controls.Add(tip);

            chkRun = new CheckBox { Text = "立即运行 文档属性删除器", Checked = true, AutoSize = true, ForeColor = TextMain };
            pageDone.Controls.Add(chkRun);
            // The AutoSize checkbox only has its final width at layout time, so it is re-centred
            // on every Layout.
            pageDone.Layout += delegate
            {
                chkRun.Location = new Point((pageDone.Width - chkRun.Width) / 2, S(204));
            };
        }

        /// <summary>
        /// Paints a left-to-right gradient, then a white document shape with a folded corner. Three
        /// light lines go on it, the last shorter, with a red diagonal stroke across them. The
        /// title and version text follow, to the right of the icon.
        /// </summary>
        void PaintHeader(object sender, PaintEventArgs e)
        {
            var header = (Control)sender;
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var bg = new LinearGradientBrush(header.ClientRectangle, Color.FromArgb(30, 64, 175), Color.FromArgb(59, 130, 246), 0f))
                g.FillRectangle(bg, header.ClientRectangle);

            // 彩色“文件”小图标
            float ix = S(30), iy = S(22), iw = S(40), ih = S(52), fold = S(12);
            using (var path = new GraphicsPath())
            {
                // Five points; the top-right corner is cut diagonally by fold to suggest a folded
                // page.
                path.AddPolygon(new PointF[] {
                    new PointF(ix, iy), new PointF(ix + iw - fold, iy), new PointF(ix + iw, iy + fold),
                    new PointF(ix + iw, iy + ih), new PointF(ix, iy + ih) });
                g.FillPath(Brushes.White, path);
            }
            using (var pen = new Pen(Color.FromArgb(147, 197, 253), S(3)))
            {
                g.DrawLine(pen, ix + S(8), iy + S(22), ix + iw - S(8), iy + S(22));
                g.DrawLine(pen, ix + S(8), iy + S(30), ix + iw - S(8), iy + S(30));
                g.DrawLine(pen, ix + S(8), iy + S(38), ix + iw - S(16), iy + S(38));
            }
            using (var pen = new Pen(Color.FromArgb(239, 68, 68), S(4)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLine(pen, ix + S(4), iy + ih - S(4), ix + iw - S(2), iy + S(10));

            // NoPadding keeps the text's left edge at the given point.
            TextRenderer.DrawText(g, headerTitle, fHeader, new Point(S(88), S(24)), Color.White, TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, "版本 1.1.0", fHeaderSub, new Point(S(90), S(60)), Color.FromArgb(219, 234, 254), TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// The primary button is disabled on the progress page, so clicks cannot re-enter OnPrimary
        /// during installation. Cancel is shown only on the first page.
        /// </summary>
        void ShowPage(int p)
        {
            page = p;
            pageOptions.Visible = (p == 0);
            pageProgress.Visible = (p == 1);
            pageDone.Visible = (p == 2);
            btnPrimary.Text = (p == 0) ? (upgrade ? "更新" : "安装") : "完成";
            btnPrimary.Enabled = (p != 1);
            btnCancel.Visible = (p == 0);
        }

        /// <summary>
        /// Page 1 falls through with nothing to do, since the button is disabled there.
        /// </summary>
        void OnPrimary()
        {
            if (page == 0) DoInstall();
            else if (page == 2)
            {
                if (chkRun.Checked)
                {
                    try
                    {
                        // The path is resolved again from the textbox, which holds the directory
                        // DoInstall used. Launch errors are swallowed, and the form still closes.
                        string exe = Path.Combine(Path.GetFullPath(txtDir.Text.Trim()), "文档属性删除器.exe");
                        // The working directory is set to the install folder.
                        Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe) });
                    }
                    catch { }
                }
                Close();
            }
        }

        void DoInstall()
        {
            string dir = txtDir.Text.Trim();
            try
            {
                // Relative or empty paths are rejected by throwing. That reuses the same catch
                // that also handles GetFullPath failures on malformed paths.
                if (dir.Length == 0 || !Path.IsPathRooted(dir)) throw new ArgumentException();
                dir = Path.GetFullPath(dir);
            }
            catch
            {
                MessageBox.Show(this, "请填写有效的安装位置。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // If instances are running from this directory, the user must confirm closing them.
            // Cancelling returns while still on page 0.
            if (Installer.RunningApps(dir).Length > 0)
            {
                if (MessageBox.Show(this, "文档属性删除器 正在运行，需要先关闭它才能继续。\n\n点击“确定”自动关闭（未保存的清理任务会中断）。", Text,
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
                Installer.CloseApps(dir);
            }

            // Installation runs synchronously on the UI thread, so the progress page must be shown
            // first.
            ShowPage(1);
            try
            {
                // The callback runs on the UI thread. DoEvents lets the bar and label repaint
                // mid-install, and the 120 ms sleep paces each step so the progress stays visible.
                Installer.Install(dir, chkDesktop.Checked, chkMenu.Checked, (pct, msg) =>
                {
                    bar.Value = pct;
                    lblProgress.Text = msg;
                    Application.DoEvents();
                    Thread.Sleep(120);
                });
                ShowPage(2);
            }
            catch (UnauthorizedAccessException)
            {
                // Both failure paths return to page 0, so the user can change the directory and
                // try again. Access errors get a specific hint; other errors show their exception
                // message.
                ShowPage(0);
                MessageBox.Show(this, "没有权限写入该位置，请换一个安装目录（例如默认位置）。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                ShowPage(0);
                MessageBox.Show(this, "安装失败：" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
