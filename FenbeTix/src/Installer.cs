/*
 * Installs the running executable into a per-user folder under local application data, creates
 * desktop and Start menu shortcuts to it, and returns a readable log of each step. Install copies
 * the file unless it already sits at the target path. If the copy throws, the shortcuts point at
 * the original location instead. Each step catches its own failure so later steps still run.
 * CreateShortcut drives the WScript.Shell COM object late-bound through dynamic.
 */
using System;
using System.IO;
using System.Text;

namespace FenbeTix
{
    public static class Installer
    {
        public static string TargetDirectory
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FenbeTix");
            }
        }

        public static string TargetExe
        {
            get { return Path.Combine(TargetDirectory, "丁丁看图.exe"); }
        }

        public static string Install(string sourceExe, bool openSettings)
        {
            StringBuilder log = new StringBuilder();
            string installedExe = TargetExe;
            // finalExe becomes sourceExe if the copy throws, so the shortcuts then target the
            // original file instead of the install path.
            string finalExe = installedExe;

            // This call sits outside every try, so a failure here escapes Install instead of being
            // logged.
            Directory.CreateDirectory(TargetDirectory);

            try
            {
                // Full paths compared case-insensitively keep the file from being copied onto
                // itself when the program already runs from the install folder.
                if (!String.Equals(Path.GetFullPath(sourceExe), Path.GetFullPath(installedExe),
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Overwrite is enabled, so an existing installed copy is replaced.
                    File.Copy(sourceExe, installedExe, true);
                    log.AppendLine("✓ 已安装到：" + installedExe);
                }
                else
                {
                    log.AppendLine("✓ 程序已在安装目录中。");
                }
            }
            catch (Exception ex)
            {
                finalExe = sourceExe;
                log.AppendLine("! 复制程序失败（将使用当前位置）：" + ex.Message);
            }

            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string shortcut = Path.Combine(desktop, "丁丁看图.lnk");
                CreateShortcut(shortcut, finalExe);
                log.AppendLine("✓ 已创建桌面图标：丁丁看图");
            }
            catch (Exception ex)
            {
                log.AppendLine("! 创建桌面图标失败：" + ex.Message);
            }

            try
            {
                // A Start menu failure is swallowed with no log line, unlike the desktop step.
                string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                string shortcut = Path.Combine(programs, "丁丁看图.lnk");
                CreateShortcut(shortcut, finalExe);
                log.AppendLine("✓ 已添加到开始菜单。");
            }
            catch
            {
            }

            log.AppendLine();
            log.AppendLine("现在可以直接双击图片或 PDF 打开“丁丁看图”。");
            log.AppendLine("如需设为默认：打开 Windows“默认应用”，选择“丁丁看图”并确认。");

            if (openSettings)
                Associations.OpenDefaultAppsSettings();

            return log.ToString();
        }

        public static void CreateShortcut(string shortcutPath, string exePath)
        {
            // Creates the shortcut's parent folder if it does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath));

            // The lookup returns null when WScript.Shell is not registered; the exception lets
            // Install log the failure.
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null)
                throw new InvalidOperationException("系统未提供快捷方式组件。");

            dynamic shell = Activator.CreateInstance(shellType);
            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = exePath;
            shortcut.WorkingDirectory = Path.GetDirectoryName(exePath);
            // The ",0" suffix selects the first icon resource inside the executable.
            shortcut.IconLocation = exePath + ",0";
            shortcut.Description = "丁丁看图 - 轻快查看图片与 PDF";
            shortcut.WindowStyle = 1;
            shortcut.Save();

            // The shortcut is already saved, so a failed COM release is ignored.
            try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut); } catch { }
            try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); } catch { }
        }
    }
}
