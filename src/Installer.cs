using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace DocPropSetup
{
    /// <summary>
    /// Installs 文档属性删除器 for the current user only: files under the user's folders and
    /// settings under HKCU, so no administrator rights are needed.
    /// </summary>
    internal static class Installer
    {
        const string AppName = "文档属性删除器";
        const string ExeName = AppName + ".exe";
        const string Version = "1.1.0";
        const string RecordKey = @"Software\" + AppName;

        public static readonly string DefaultDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName);

        public static string InstalledDir() { return Recorded("InstallDir"); }

        public static string InstalledVersion() { return Recorded("Version"); }

        static string Recorded(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RecordKey))
                return key == null ? null : key.GetValue(name) as string;
        }

        /// <summary>
        /// Copies the app into dir, creates its shortcuts and context-menu verb, and records the
        /// install. progress(pct, message) is called before each step, pct rising within 0 to 100.
        /// Errors propagate to the caller.
        /// </summary>
        public static void Install(string dir, bool desktop, bool menu, Action<int, string> progress)
        {
            progress(10, "正在复制文件…");
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, ExeName);
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(Installer).Assembly.Location), ExeName), exe, true);

            // SpecialFolder.Programs is this folder on Windows; Mono leaves it empty.
            progress(30, "正在创建开始菜单快捷方式…");
            WriteShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Windows", "Start Menu", "Programs", AppName + ".lnk"), exe);

            if (desktop)
            {
                progress(50, "正在创建桌面快捷方式…");
                WriteShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk"), exe);
            }

            if (menu)
            {
                progress(70, "正在添加右键菜单…");
                foreach (string cls in new[] { "*", "Directory" })
                {
                    using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + cls + @"\shell\" + AppName))
                    {
                        key.SetValue("", "清除文档属性");
                        key.SetValue("Icon", exe);
                        using (var command = key.CreateSubKey("command")) command.SetValue("", "\"" + exe + "\" \"%1\"");
                    }
                }
            }

            progress(90, "正在记录安装信息…");
            using (var key = Registry.CurrentUser.CreateSubKey(RecordKey))
            {
                key.SetValue("InstallDir", dir);
                key.SetValue("Version", Version);
            }
            progress(100, "完成");
        }

        /// <summary>
        /// Writes the smallest Shell Link (.lnk) that the Windows shell resolves: the header, a
        /// LinkInfo with the local path, and the working directory, which is the exe's folder.
        /// </summary>
        static void WriteShortcut(string lnk, string exe)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(lnk));
            byte[] ansi = Encoding.Default.GetBytes(exe), wide = Encoding.Unicode.GetBytes(exe);
            byte[] workDir = Encoding.Unicode.GetBytes(Path.GetDirectoryName(exe));
            // LinkInfo offsets count from LinkInfo's start: its 0x24-byte header, then the
            // 0x11-byte VolumeID, then the paths, each followed by an empty common suffix.
            int basePath = 0x24 + 0x11, suffix = basePath + ansi.Length + 1;
            int basePathUnicode = suffix + 1, suffixUnicode = basePathUnicode + wide.Length + 2;
            using (var w = new BinaryWriter(File.Create(lnk)))
            {
                w.Write(0x4C);
                w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                // HasLinkInfo, HasWorkingDir and IsUnicode.
                w.Write(0x92);
                // FileAttributes, three FILETIMEs, FileSize and IconIndex, then ShowCommand normal,
                // then HotKey and the reserved fields.
                w.Write(new byte[4 + 3 * 8 + 4 + 4]);
                w.Write(1);
                w.Write(new byte[12]);

                foreach (int v in new[] { suffixUnicode + 2, 0x24, 1, 0x24, basePath, 0, suffix, basePathUnicode, suffixUnicode })
                    w.Write(v);
                // VolumeID: size, fixed drive, no serial number, an empty label at offset 0x10.
                foreach (int v in new[] { 0x11, 3, 0, 0x10 }) w.Write(v);
                w.Write((byte)0);
                w.Write(ansi); w.Write((byte)0); w.Write((byte)0);
                w.Write(wide); w.Write((short)0); w.Write((short)0);

                w.Write((ushort)(workDir.Length / 2));
                w.Write(workDir);
                // The terminal block.
                w.Write(0);
            }
        }

        /// <summary>
        /// The running copies of the app started from dir. A copy run from another folder, or one
        /// whose main module cannot be read, does not count.
        /// </summary>
        public static Process[] RunningApps(string dir)
        {
            string exe = Path.Combine(dir, ExeName);
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName)).Where(p =>
            {
                try { return string.Equals(p.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase); }
                catch { return false; }
            }).ToArray();
        }

        /// <summary>
        /// Ends the running copies in dir and waits for them to exit, so the exe can be replaced.
        /// </summary>
        public static void CloseApps(string dir)
        {
            foreach (var p in RunningApps(dir))
            {
                p.Kill();
                p.WaitForExit();
            }
        }
    }
}
