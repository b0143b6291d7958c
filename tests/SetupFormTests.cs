/*
 * Drives SetupForm through its own buttons and check boxes, much as a user would, then checks what
 * Installer leaves behind: the copied exe, the .lnk files, the HKCU verb keys and install record,
 * and running processes. The constructor clears any earlier install and Dispose ends started
 * copies and deletes the temp folder, so every test begins from nothing. Find locates controls by
 * type and text across all pages, hidden or not, and ReadShortcut parses the .lnk layout that
 * Installer writes.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace DocPropSetup
{
    /// <summary>
    /// Drives the wizard as Program starts it. Run with HOME set to a fresh folder: under Mono
    /// the registry, the desktop and the Start Menu all live below it.
    /// </summary>
    public class SetupFormTests : IDisposable
    {
        const string App = "文档属性删除器";
        static readonly string[] VerbKeys = { @"Software\Classes\*\shell\" + App, @"Software\Classes\Directory\shell\" + App };
        readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly string dir, exe;
        readonly string desktopLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), App + ".lnk");
        readonly string startMenuLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "Start Menu", "Programs", App + ".lnk");

        public SetupFormTests()
        {
            // The space and the non-ASCII folder name put real weight on the quoted verb command
            // and the UTF-16 paths in the shortcuts.
            dir = Path.Combine(root, "装 在这里");
            exe = Path.Combine(dir, App + ".exe");
            Directory.CreateDirectory(root);
            // Each test starts with nothing installed.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\" + App, false);
            // Passing false makes a missing key a no-op instead of an error.
            foreach (string key in VerbKeys) Registry.CurrentUser.DeleteSubKeyTree(key, false);
            File.Delete(desktopLink);
            File.Delete(startMenuLink);
        }

        public void Dispose()
        {
            // Copies started from dir end first; on Windows a running exe could block the folder's
            // deletion.
            Installer.CloseApps(dir);
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Depth-first search in Controls order that returns the first match, or null. A null text
        /// matches any control of type T. Controls on pages not yet shown still count, so callers
        /// check Visible when the page matters.
        /// </summary>
        static T Find<T>(Control parent, string text = null) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                if (c is T && (text == null || c.Text == text)) return (T)c;
                var inner = Find<T>(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>
        /// Show does not block, so the test thread can work the form at once without a message
        /// loop.
        /// </summary>
        static SetupForm Open(string dirArg)
        {
            var form = new SetupForm(dirArg);
            form.Show();
            return form;
        }

        /// <summary>Installs or updates dir through the options page and returns the wizard on the done page.</summary>
        SetupForm InstallThroughWizard(bool desktop, bool menu)
        {
            var form = Open(dir);
            Find<CheckBox>(form, "创建桌面快捷方式").Checked = desktop;
            Find<CheckBox>(form, "在文件和文件夹的右键菜单中添加“清除文档属性”").Checked = menu;
            ((Button)form.AcceptButton).PerformClick();
            // The install finishes inside the click, so the done page's run box is already visible
            // when PerformClick returns.
            Assert.True(Find<CheckBox>(form, "立即运行 文档属性删除器").Visible);
            return form;
        }

        /// <summary>The local path and the working directory that a .lnk file points at.</summary>
        static string[] ReadShortcut(string lnk)
        {
            byte[] b = File.ReadAllBytes(lnk);
            // The fixed header that Installer writes takes 0x4C = 76 bytes, so LinkInfo begins
            // there.
            const int linkInfo = 76;
            // LinkInfo's field at offset 28 is the offset of the UTF-16 local path, which runs up
            // to a zero code unit.
            int start = linkInfo + BitConverter.ToInt32(b, linkInfo + 28), end = start;
            while (BitConverter.ToUInt16(b, end) != 0) end += 2;
            // No ID list or name string is written, so the working directory follows LinkInfo
            // directly, at LinkInfo's start plus its size: a character count, then UTF-16 text.
            int workDir = linkInfo + BitConverter.ToInt32(b, linkInfo);
            return new[] { Encoding.Unicode.GetString(b, start, end - start), Encoding.Unicode.GetString(b, workDir + 2, BitConverter.ToUInt16(b, workDir) * 2) };
        }

        [Fact]
        public void InstallCopiesExeCreatesShortcutsAddsVerbAndRecordsIt()
        {
            // With nothing recorded and no argument, the folder box shows the default folder.
            using (var form = Open(null)) Assert.Equal(Installer.DefaultDir, Find<TextBox>(form).Text);

            using (InstallThroughWizard(true, true))
            {
                Assert.True(File.Exists(exe));
                // Each shortcut's target is the copied exe, and its working directory is the
                // install folder.
                Assert.Equal(new[] { exe, dir }, ReadShortcut(startMenuLink));
                Assert.Equal(new[] { exe, dir }, ReadShortcut(desktopLink));
                foreach (string key in VerbKeys)
                {
                    Assert.Equal("清除文档属性", Registry.GetValue(@"HKEY_CURRENT_USER\" + key, "", null));
                    Assert.Equal("\"" + exe + "\" \"%1\"", Registry.GetValue(@"HKEY_CURRENT_USER\" + key + @"\command", "", null));
                }
                Assert.Equal(dir, Registry.GetValue(@"HKEY_CURRENT_USER\Software\" + App, "InstallDir", null));
                Assert.Equal("1.1.0", Registry.GetValue(@"HKEY_CURRENT_USER\Software\" + App, "Version", null));
            }
        }

        [Fact]
        public void UncheckedBoxesGiveNoDesktopShortcutAndNoVerb()
        {
            using (InstallThroughWizard(false, false))
            {
                Assert.True(File.Exists(startMenuLink));
                Assert.False(File.Exists(desktopLink));
                foreach (string key in VerbKeys) Assert.Null(Registry.CurrentUser.OpenSubKey(key));
            }
        }

        [Fact]
        public void RecordedInstallWithItsExeIsAnUpdate()
        {
            // This install records dir, which the next wizard picks up with no argument.
            InstallThroughWizard(false, false).Dispose();
            using (var form = Open(null))
            {
                Assert.NotNull(Find<Button>(form, "更新"));
                Assert.Equal(dir, Find<TextBox>(form).Text);
                Assert.Contains("已安装 文档属性删除器 1.1.0", Find<Label>(form).Text);
                Find<Button>(form, "更新").PerformClick();
                Assert.True(Find<Label>(form, "更新完成").Visible);
            }
            // An explicit argument overrides the recorded folder.
            using (var form = Open("/elsewhere")) Assert.Equal("/elsewhere", Find<TextBox>(form).Text);

            // The record alone, without the exe, is a new install into the recorded folder.
            File.Delete(exe);
            using (var form = Open(null))
            {
                Assert.NotNull(Find<Button>(form, "安装"));
                Assert.Equal(dir, Find<TextBox>(form).Text);
            }
        }

        [Fact]
        public void FinishStartsTheAppOnlyWhenAskedAndCloseAppsEndsIt()
        {
            var form = InstallThroughWizard(false, false);
            // With the run box cleared, Finish closes the wizard and starts nothing.
            Find<CheckBox>(form, "立即运行 文档属性删除器").Checked = false;
            Find<Button>(form, "完成").PerformClick();
            Assert.True(form.IsDisposed);
            Assert.Empty(Installer.RunningApps(dir));

            form = InstallThroughWizard(false, false);
            Find<Button>(form, "完成").PerformClick();
            Assert.True(form.IsDisposed);
            var running = Installer.RunningApps(dir);
            // Process start is asynchronous, so this polls up to 50 × 100 ms = 5 s.
            for (int i = 0; i < 50 && running.Length == 0; i++)
            {
                Thread.Sleep(100);
                running = Installer.RunningApps(dir);
            }
            Assert.Single(running);
            // RunningApps compares full exe paths, so another folder matches none.
            Assert.Empty(Installer.RunningApps(Path.Combine(root, "other")));

            Installer.CloseApps(dir);
            // CloseApps waits for each copy to exit, so HasExited is already true here.
            Assert.True(running[0].HasExited);
            Assert.Empty(Installer.RunningApps(dir));
        }

        [Fact]
        public void CancelClosesTheWizard()
        {
            var form = Open(dir);
            Find<Button>(form, "取消").PerformClick();
            Assert.True(form.IsDisposed);
        }
    }
}
