/*
 * A per-user installer that writes three embedded resources (the viewer executable, a PowerShell
 * script and a guide text) into a fresh temp folder, then runs the script hidden with the other
 * two paths as arguments. Install does the work and returns an InstallResult. The "/silent" switch
 * runs Install on the calling thread, writes the result to a log file and sets the process exit
 * code. Otherwise InstallForm runs Install on a background task once the window is shown, refuses
 * to close until the result arrives, then reports it and offers to launch the installed program.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace DingDingSetup;

/// <summary>
/// Outcome of one Install call; InstalledExe is set only on the success path.
/// </summary>
internal sealed class InstallResult
{
    public bool Ok;
    public string? Message;
    public string? InstalledExe;
}

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // The switch matches in any position and in any letter case; any other arguments are
        // ignored.
        var silent = Array.Exists(args, a => string.Equals(a, "/silent", StringComparison.OrdinalIgnoreCase));
        if (silent)
        {
            var result = Install();
            WriteLog(result);
            // Exit code 0 means success and 1 means any failure, for callers that run the
            // installer unattended.
            Environment.ExitCode = result.Ok ? 0 : 1;
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new InstallForm());
    }

    /// <summary>
    /// Never throws; each failure, including a missing resource, a PowerShell start error or a
    /// timeout, is returned as an InstallResult with Ok false.
    /// </summary>
    internal static InstallResult Install()
    {
        // The "N" format gives 32 hex digits without hyphens, so each run gets its own folder.
        var temp = Path.Combine(Path.GetTempPath(), "DingDingSetup_" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(temp);
            var exe = Path.Combine(temp, "丁丁看图.exe");
            var script = Path.Combine(temp, "install-package.ps1");
            var guide = Path.Combine(temp, "使用说明.txt");
            // Extract throws when a resource is absent; the catch below turns that into a failure
            // message.
            Extract("app.exe", exe);
            Extract("install.ps1", script);
            Extract("guide.txt", guide);

            var powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe");
            // Falls back to the bare name so process start resolves it through the search path.
            if (!File.Exists(powershell)) powershell = "powershell.exe";
            var args = "-NoProfile -ExecutionPolicy Bypass -File " + Quote(script) + " -SourceExe " + Quote(exe) + " -Guide " + Quote(guide);
            var psi = new ProcessStartInfo
            {
                FileName = powershell,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8,
                WorkingDirectory = temp
            };
            using var process = new Process { StartInfo = psi };
            process.Start();
            // Both pipes are drained asynchronously before waiting, so the script cannot stall on
            // a full output buffer while the installer waits for it to exit.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            // The timeout is 120000 ms, i.e. two minutes; the finally block still removes the temp
            // folder afterwards.
            if (!process.WaitForExit(120000))
            {
                try { process.Kill(); } catch { }
                return new InstallResult { Ok = false, Message = "安装超时，请重试。" };
            }
            var output = stdout.Result;
            var error = stderr.Result;
            var code = process.ExitCode;
            var installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenbeTix", "丁丁看图.exe");
            // A zero exit code alone does not count as success. The viewer must also exist under
            // LocalApplicationData\FenbeTix, so a script that exits 0 without copying the file is
            // still reported as a failure.
            if (code != 0 || !File.Exists(installed))
            {
                // Standard error is shown when it has any non-whitespace text, otherwise standard
                // output.
                return new InstallResult { Ok = false, Message = "安装失败（退出码 " + code + "）。\n\n" + (string.IsNullOrWhiteSpace(error) ? output : error) };
            }
            return new InstallResult { Ok = true, Message = "安装完成。\n\n桌面图标：丁丁看图\n程序位置：" + installed, InstalledExe = installed };
        }
        catch (Exception ex)
        {
            return new InstallResult { Ok = false, Message = "安装失败：\n" + ex.Message };
        }
        finally
        {
            // Cleanup runs on success, failure and timeout alike, and errors from it are ignored
            // so they never replace the result.
            try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
        }
    }

    private static void Extract(string resourceName, string target)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Resources are looked up by their exact manifest name, such as "app.exe".
        using (var stream = assembly.GetManifestResourceStream(resourceName))
        {
            if (stream == null) throw new InvalidOperationException("安装包资源缺失：" + resourceName);
            using (var output = new FileStream(target, FileMode.Create, FileAccess.Write))
            {
                stream.CopyTo(output);
            }
        }
    }

    private static string Quote(string value)
    {
        // Wraps the value in double quotes and escapes inner quotes, e.g. a"b becomes "a\"b"; null
        // becomes "".
        return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
    }

    private static void WriteLog(InstallResult result)
    {
        try
        {
            var log = Path.Combine(Path.GetTempPath(), "DingDingSetup.log");
            // Overwrites the previous log: first line OK or FAIL, then the message.
            File.WriteAllText(log, (result.Ok ? "OK" : "FAIL") + "\r\n" + result.Message, System.Text.Encoding.UTF8);
        }
        catch { }
    }
}

internal sealed class InstallForm : Form
{
    private readonly Label _status;
    /// <summary>
    /// Starts true so the window cannot be closed before Finish runs.
    /// </summary>
    private bool _working = true;

    public InstallForm()
    {
        Text = "丁丁看图 安装程序";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ControlBox = false;
        ShowInTaskbar = true;
        TopMost = true;
        ClientSize = new Size(520, 238);
        BackColor = Color.FromArgb(15, 21, 30);
        ForeColor = Color.FromArgb(233, 241, 251);
        Font = new Font("Microsoft YaHei UI", 9F);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        var title = new Label
        {
            Text = "丁丁看图",
            Font = new Font("Microsoft YaHei UI", 20F, FontStyle.Bold),
            ForeColor = Color.FromArgb(59, 227, 194),
            AutoSize = true,
            Location = new Point(28, 26)
        };
        Controls.Add(title);

        var subtitle = new Label
        {
            Text = "正在安装到当前用户，创建桌面图标和文件关联…",
            ForeColor = Color.FromArgb(170, 188, 208),
            AutoSize = true,
            Location = new Point(31, 74)
        };
        Controls.Add(subtitle);

        var bar = new ProgressBar
        {
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 28,
            Location = new Point(32, 112),
            Size = new Size(456, 12)
        };
        Controls.Add(bar);

        _status = new Label
        {
            Text = "请稍候，这通常只需要几秒钟。",
            ForeColor = Color.FromArgb(120, 140, 160),
            AutoSize = true,
            Location = new Point(31, 142)
        };
        Controls.Add(_status);

        var note = new Label
        {
            Text = "安装包仅写入当前用户目录，不需要管理员权限。",
            ForeColor = Color.FromArgb(91, 108, 128),
            AutoSize = true,
            Location = new Point(31, 190)
        };
        Controls.Add(note);

        // Starting on Shown lets the window appear before the background work begins.
        Shown += delegate { StartInstall(); };
    }

    private void StartInstall()
    {
        // The continuation runs on a pool thread, so it must not touch controls directly.
        System.Threading.Tasks.Task.Run(() => Program.Install()).ContinueWith(t =>
        {
            InstallResult result;
            // Result rethrows a task fault; the catch keeps a result available so the form can
            // still finish.
            try { result = t.Result; }
            catch (Exception ex) { result = new InstallResult { Ok = false, Message = ex.Message }; }
            // BeginInvoke moves Finish onto the UI thread; if the form's handle is already gone
            // the call throws and is ignored.
            try { BeginInvoke(new Action(() => Finish(result))); } catch { }
        });
    }

    private void Finish(InstallResult result)
    {
        // Cleared before any Close call, otherwise OnFormClosing would cancel it.
        _working = false;
        if (!result.Ok)
        {
            MessageBox.Show(this, result.Message, "丁丁看图 - 安装失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }
        var open = MessageBox.Show(this, result.Message + "\n\n现在启动丁丁看图吗？\n\n提示：Windows 10/11 的默认应用需要在“设置 → 应用 → 默认应用”中确认一次。",
            "丁丁看图 - 安装完成", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        if (open == DialogResult.Yes)
        {
            // InstalledExe is always set when Ok is true; a launch failure is ignored.
            try { Process.Start(result.InstalledExe!); } catch { }
        }
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (_working)
        {
            // While work is running, every close request, including Alt+F4, is cancelled.
            e.Cancel = true;
            return;
        }
        base.OnFormClosing(e);
    }
}
