/*
 * Starts the WPF application: a self-test mode exits with the test's result code, otherwise it
 * fixes the UI language, builds the main window from the first existing file or folder argument
 * and runs the message loop. Exceptions that reach either unhandled-exception handler are appended
 * to a log under local application data; dispatcher exceptions also show a warning and are marked
 * handled. A startup failure is logged, reported and ends the app with exit code 1.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Markup;

namespace FenbeTix
{
    public class App : Application
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Registered first so failures during self-test or startup also reach the log.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                LogException(e.ExceptionObject as Exception);
            };

            if (HasFlag(args, "--selftest"))
            {
                // Self-test runs without creating the Application, and its return value becomes
                // the process exit code.
                Environment.Exit(SelfTest.Run(FirstFile(args)));
                return;
            }

            // Set before any element is created so every element defaults to the zh-CN language.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage("zh-CN")));
            App app = new App();
            // The app exits when the main window closes, which is why Startup assigns
            // window.Window as MainWindow.
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            app.DispatcherUnhandledException += (s, e) =>
            {
                LogException(e.Exception);
                MessageBox.Show("程序遇到了一点问题：\n\n" + e.Exception.Message + "\n\n详细信息已写入日志。", AppInfo.DisplayName, MessageBoxButton.OK, MessageBoxImage.Warning);
                // Marking the exception handled keeps the dispatcher and the app running.
                e.Handled = true;
            };
            app.Startup += (s, e) =>
            {
                try
                {
                    string initialPath = FirstFile(args);
                    MainWindow window = new MainWindow(initialPath);
                    app.MainWindow = window.Window;
                    window.Window.Show();
                }
                catch (Exception ex)
                {
                    LogException(ex);
                    MessageBox.Show("启动失败：\n" + ex.Message, AppInfo.DisplayName, MessageBoxButton.OK, MessageBoxImage.Error);
                    app.Shutdown(1);
                }
            };
            app.Run();
        }

        /// <summary>
        /// Whole-argument match ignoring case: "--SelfTest" counts, "--selftest=1" does not.
        /// </summary>
        private static bool HasFlag(string[] args, string flag)
        {
            foreach (string arg in args)
            {
                if (string.Equals(arg, flag, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Skips blank and "--" arguments, strips surrounding quotes and returns the first full
        /// path that exists, e.g. ["--selftest", "x.png"] yields the full path of x.png if present;
        /// paths that make GetFullPath throw are skipped, and null means none matched.
        /// </summary>
        private static string FirstFile(string[] args)
        {
            foreach (string arg in args)
            {
                if (string.IsNullOrWhiteSpace(arg) || arg.StartsWith("--")) continue;
                try
                {
                    string path = Path.GetFullPath(arg.Trim('"'));
                    if (File.Exists(path) || Directory.Exists(path)) return path;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Any failure is swallowed so logging never throws inside a handler; each entry is a local
        /// timestamp, the exception text and a blank line.
        /// </summary>
        internal static void LogException(Exception ex)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenbeTix", "Logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "error.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" + ex + "\r\n\r\n", Encoding.UTF8);
            }
            catch { }
        }
    }
}
