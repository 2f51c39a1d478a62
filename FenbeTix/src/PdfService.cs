/*
 * Renders PDF pages to PNG files in a per-PDF cache folder, trying the Windows PDF renderer first,
 * then Pdfium, then a PowerShell script written out from an embedded resource. The cache folder
 * holds images named by page and width, plus a meta.txt with the page count and page size.
 * PrepareAsync renders page 1 and records that metadata, RenderPageAsync renders one page, and
 * RenderThumbnailsAsync walks the pages and reports each file through a callback. In store builds,
 * a failure of the first in-process renderer that runs is returned or rethrown instead of falling
 * through to the next option. Script runs go through RunProcessAsync, which starts PowerShell,
 * collects its output lines and kills it on cancellation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace FenbeTix
{
    public static class PdfService
    {
        /// <summary>
        /// Name of the manifest resource that holds the script, reused as the script's file name
        /// under BaseDir.
        /// </summary>
        private const string ScriptResource = "pdfrender.ps1";

        /// <summary>
        /// These paths are recomputed on every access from AppInfo.GetWritableDataDirectory, so
        /// nothing here caches a directory.
        /// </summary>
        public static string BaseDir { get { return AppInfo.GetWritableDataDirectory(); } }
        public static string ScriptPath { get { return Path.Combine(BaseDir, ScriptResource); } }
        public static string CacheDir { get { return Path.Combine(BaseDir, "Cache", "pdf"); } }

        /// <summary>
        /// Copies the embedded script to ScriptPath only when the file is missing or its text
        /// differs. Errors are logged and swallowed, so a later PowerShell run reports the failure
        /// instead.
        /// </summary>
        public static void EnsureScript()
        {
            try
            {
                Directory.CreateDirectory(BaseDir);
                string body;
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream stream = asm.GetManifestResourceStream(ScriptResource))
                {
                    if (stream == null) throw new InvalidOperationException("缺少 PDF 渲染组件。");
                    // BOM detection is on, so a leading BOM in the resource is not part of body;
                    // ReadAllText below also drops the BOM that WriteAllText adds, so the
                    // comparison matches after a rewrite.
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                        body = reader.ReadToEnd();
                }
                if (!File.Exists(ScriptPath) || File.ReadAllText(ScriptPath) != body)
                {
                    // The new text is written to a side file first, so a failed write leaves any
                    // existing script untouched.
                    string tmp = ScriptPath + ".tmp";
                    File.WriteAllText(tmp, body, new UTF8Encoding(true));
                    // File.Move will not overwrite an existing file, so the old script is deleted
                    // first.
                    if (File.Exists(ScriptPath)) File.Delete(ScriptPath);
                    File.Move(tmp, ScriptPath);
                }
            }
            catch (Exception ex) { App.LogException(ex); }
        }

        /// <summary>
        /// Builds the key from the lower-cased full path, the file size and the last-write ticks.
        /// It takes the SHA-1 hex string (40 characters) and keeps the first 20 as the folder name.
        /// If the PDF is edited, its size or time changes and it gets a new folder; older folders
        /// are left in place.
        /// </summary>
        public static string FolderFor(string pdfPath)
        {
            // The fallback folders below take the same hashed name, so a PDF keeps its own folder
            // when only the cache folder cannot be created; without file info it is "misc".
            string name = "misc";
            try
            {
                // A missing file makes fi.Length throw, and so does a null or malformed path,
                // which leaves the name as "misc".
                FileInfo fi = new FileInfo(pdfPath);
                string key = fi.FullName.ToLowerInvariant() + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                using (var sha1 = System.Security.Cryptography.SHA1.Create())
                {
                    byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(key));
                    StringBuilder sb = new StringBuilder();
                    foreach (byte b in hash) sb.Append(b.ToString("x2"));
                    name = sb.ToString().Substring(0, 20);
                    string dir = Path.Combine(CacheDir, name);
                    Directory.CreateDirectory(dir);
                    return dir;
                }
            }
            catch
            {
                try
                {
                    string fallback = Path.Combine(Path.GetTempPath(), "FenbeTix", "Cache", "pdf", name);
                    Directory.CreateDirectory(fallback);
                    return fallback;
                }
                catch
                {
                    // This last fallback is not guarded, so an exception from it reaches the
                    // caller.
                    string fallback = Path.Combine(BaseDir, "Cache", "pdf", name);
                    Directory.CreateDirectory(fallback);
                    return fallback;
                }
            }
        }

        public static string PageFile(string pdfPath, int page, int width)
        {
            return Path.Combine(FolderFor(pdfPath), "p" + page + "@" + width + ".png");
        }

        /// <summary>
        /// Reads the PAGES= and SIZE= lines written by WriteCachedMeta. It returns null when the
        /// file is missing, a number fails to parse, or the page count is not positive.
        /// </summary>
        public static PdfMeta ReadCachedMeta(string pdfPath)
        {
            try
            {
                string dir = FolderFor(pdfPath);
                string file = Path.Combine(dir, "meta.txt");
                if (!File.Exists(file)) return null;
                PdfMeta meta = new PdfMeta { MetaPath = file };
                foreach (string raw in File.ReadAllLines(file))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("PAGES=")) meta.PageCount = int.Parse(line.Substring(6), CultureInfo.InvariantCulture);
                    else if (line.StartsWith("SIZE="))
                    {
                        string[] parts = line.Substring(5).Split(new char[] { '|' });
                        // A SIZE value without exactly one '|' is ignored, leaving width and
                        // height at zero.
                        if (parts.Length == 2)
                        {
                            meta.PageWidth = double.Parse(parts[0], CultureInfo.InvariantCulture);
                            meta.PageHeight = double.Parse(parts[1], CultureInfo.InvariantCulture);
                        }
                    }
                }
                return meta.PageCount > 0 ? meta : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes the two-line format read by ReadCachedMeta, with sizes rounded to three decimals
        /// (595.2756 becomes "595.276", 816.0 becomes "816"). Failures are swallowed, so the only
        /// effect is a cache miss next time.
        /// </summary>
        public static void WriteCachedMeta(string pdfPath, int pages, double w, double h)
        {
            try
            {
                string dir = FolderFor(pdfPath);
                string file = Path.Combine(dir, "meta.txt");
                File.WriteAllLines(file, new[] { "PAGES=" + pages.ToString(CultureInfo.InvariantCulture), "SIZE=" + w.ToString("0.###", CultureInfo.InvariantCulture) + "|" + h.ToString("0.###", CultureInfo.InvariantCulture) }, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Renders page 1 at the given width and returns its file and page metrics. Only a
        /// successful render writes meta.txt. Outside store builds, a failure from one renderer is
        /// logged to windows-pdf-error.log and App.LogException, then the next renderer is tried.
        /// Cancellation is always rethrown and never logged.
        /// </summary>
        public static async Task<PdfRunResult> PrepareAsync(string pdfPath, int width, CancellationToken token)
        {
            PdfMeta cached = PdfService.ReadCachedMeta(pdfPath);
            string target = PdfService.PageFile(pdfPath, 1, width);
            // The fast path needs both the metadata and the page-1 image for this width; only the
            // image's existence is checked here.
            if (cached != null && File.Exists(target))
                return new PdfRunResult { Success = true, PageCount = cached.PageCount, PageWidth = cached.PageWidth, PageHeight = cached.PageHeight, PageFile = target };
            if (WindowsPdfRenderer.IsAvailable)
            {
                try
                {
                    // Passing the token to Task.Run means an already-cancelled token cancels the
                    // task before rendering starts.
                    PdfRunResult native = await Task.Run(() => RenderWithWindowsPdf(pdfPath, 1, width, target, token), token).ConfigureAwait(false);
                    if (native.Success)
                    {
                        PdfService.WriteCachedMeta(pdfPath, native.PageCount, native.PageWidth, native.PageHeight);
                        return native;
                    }
                    // In a store build, a failed result from the Windows renderer is final, so
                    // Pdfium and the script are not tried.
                    if (AppInfo.IsStoreBuild) return native;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    if (AppInfo.IsStoreBuild)
                        return new PdfRunResult { Success = false, Error = ex.Message };
                    // Both in-process renderers append to this same log file; a failure while
                    // logging is ignored so the fallback still runs.
                    try { File.AppendAllText(Path.Combine(PdfService.BaseDir, "windows-pdf-error.log"), DateTime.Now + "\r\n" + ex + "\r\n\r\n", Encoding.UTF8); } catch { }
                    App.LogException(ex);
                }
            }
            if (PdfiumRenderer.IsAvailable)
            {
                try
                {
                    PdfRunResult rendered = await Task.Run(() => RenderWithPdfium(pdfPath, 1, width, target, token), token).ConfigureAwait(false);
                    if (rendered.Success)
                    {
                        PdfService.WriteCachedMeta(pdfPath, rendered.PageCount, rendered.PageWidth, rendered.PageHeight);
                        return rendered;
                    }
                    if (AppInfo.IsStoreBuild) return rendered;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    if (AppInfo.IsStoreBuild)
                        return new PdfRunResult { Success = false, Error = ex.Message };
                    try { File.AppendAllText(Path.Combine(PdfService.BaseDir, "windows-pdf-error.log"), DateTime.Now + "\r\n" + ex + "\r\n\r\n", Encoding.UTF8); } catch { }
                    App.LogException(ex);
                }
            }
            // EnsureScript swallows its own errors, so a missing script shows up as PowerShell
            // error text in result.Error.
            PdfService.EnsureScript();
            PdfRunResult result = await RunOnceAsync(pdfPath, 1, width, target, token).ConfigureAwait(false);
            if (result.Success) PdfService.WriteCachedMeta(pdfPath, result.PageCount, result.PageWidth, result.PageHeight);
            return result;
        }

        /// <summary>
        /// Same renderer order as PrepareAsync, but for any page. A cache hit here requires a
        /// non-empty image, and metadata is optional (metrics are zero without it). This method
        /// never writes meta.txt.
        /// </summary>
        public static async Task<PdfRunResult> RenderPageAsync(string pdfPath, int page, int width, CancellationToken token)
        {
            string target = PdfService.PageFile(pdfPath, page, width);
            if (File.Exists(target) && new FileInfo(target).Length > 0)
            {
                PdfMeta meta = PdfService.ReadCachedMeta(pdfPath);
                return new PdfRunResult { Success = true, PageFile = target, PageCount = meta == null ? 0 : meta.PageCount, PageWidth = meta == null ? 0 : meta.PageWidth, PageHeight = meta == null ? 0 : meta.PageHeight };
            }
            if (WindowsPdfRenderer.IsAvailable)
            {
                try
                {
                    PdfRunResult native = await Task.Run(() => RenderWithWindowsPdf(pdfPath, page, width, target, token), token).ConfigureAwait(false);
                    if (native.Success) return native;
                    if (AppInfo.IsStoreBuild) return native;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    if (AppInfo.IsStoreBuild)
                        return new PdfRunResult { Success = false, Error = ex.Message };
                    try { File.AppendAllText(Path.Combine(PdfService.BaseDir, "windows-pdf-error.log"), DateTime.Now + "\r\n" + ex + "\r\n\r\n", Encoding.UTF8); } catch { }
                    App.LogException(ex);
                }
            }
            if (PdfiumRenderer.IsAvailable)
            {
                try
                {
                    PdfRunResult rendered = await Task.Run(() => RenderWithPdfium(pdfPath, page, width, target, token), token).ConfigureAwait(false);
                    if (rendered.Success) return rendered;
                    if (AppInfo.IsStoreBuild) return rendered;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    if (AppInfo.IsStoreBuild)
                        return new PdfRunResult { Success = false, Error = ex.Message };
                    try { File.AppendAllText(Path.Combine(PdfService.BaseDir, "windows-pdf-error.log"), DateTime.Now + "\r\n" + ex + "\r\n\r\n", Encoding.UTF8); } catch { }
                    App.LogException(ex);
                }
            }
            PdfService.EnsureScript();
            return await RunOnceAsync(pdfPath, page, width, target, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Takes a 1-based page and converts it to the renderer's 0-based index. Page size is
        /// scaled by 96/72, so 612 by 792 becomes 816 by 1056. The Windows path below reports its
        /// values unscaled.
        /// </summary>
        private static PdfRunResult RenderWithPdfium(string pdfPath, int page, int width, string target, CancellationToken token)
        {
            // Cancellation is checked between steps, so a RenderPage call already in progress runs
            // to completion.
            token.ThrowIfCancellationRequested();
            using (PdfiumDocument document = PdfiumRenderer.Load(pdfPath, null))
            {
                // An out-of-range page throws; the callers' general catch turns this into a logged
                // error or a failed result.
                if (page < 1 || page > document.PageCount) throw new InvalidDataException("页码超出 PDF 范围。");
                PdfPageInfo info = document.GetPageInfo(page - 1);
                token.ThrowIfCancellationRequested();
                BitmapSource bitmap = document.RenderPage(page - 1, width);
                token.ThrowIfCancellationRequested();
                SavePng(bitmap, target);
                return new PdfRunResult { Success = true, PageCount = document.PageCount, PageWidth = info.Width * 96d / 72d, PageHeight = info.Height * 96d / 72d, PageFile = target };
            }
        }

        private static PdfRunResult RenderWithWindowsPdf(string pdfPath, int page, int width, string target, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            using (WindowsPdfDocument document = WindowsPdfRenderer.Load(pdfPath))
            {
                if (page < 1 || page > document.PageCount) throw new InvalidDataException("页码超出 PDF 范围。");
                PdfPageInfo info = document.GetPageInfo(page - 1);
                token.ThrowIfCancellationRequested();
                BitmapSource bitmap = document.RenderPage(page - 1, width);
                token.ThrowIfCancellationRequested();
                SavePng(bitmap, target);
                return new PdfRunResult { Success = true, PageCount = document.PageCount, PageWidth = info.Width, PageHeight = info.Height, PageFile = target };
            }
        }

        /// <summary>
        /// Encodes to a .tmp file and then moves it into place. Other code treats any existing
        /// non-empty target as a finished cache entry, and this keeps the target from appearing
        /// until encoding is done.
        /// </summary>
        private static void SavePng(BitmapSource bitmap, string target)
        {
            string directory = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            string partial = target + ".tmp";
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream stream = new FileStream(partial, FileMode.Create, FileAccess.Write)) encoder.Save(stream);
            // File.Move does not replace an existing file, so a stale target is removed first.
            if (File.Exists(target)) File.Delete(target);
            File.Move(partial, target);
        }

        /// <summary>
        /// Runs the script for a single page, reading PAGES= and SIZE= lines from its output.
        /// Values that fail to parse stay zero. Success needs exit code 0 and a non-empty output
        /// file; otherwise Error holds stderr, or a message with the exit code when stderr is
        /// blank.
        /// </summary>
        private static async Task<PdfRunResult> RunOnceAsync(string pdfPath, int page, int width, string target, CancellationToken token)
        {
            PdfRunResult result = new PdfRunResult();
            try
            {
                string args = "-NoProfile -ExecutionPolicy Bypass -File " + Quote(PdfService.ScriptPath)
                    + " -Pdf " + Quote(pdfPath) + " -Page " + page.ToString(CultureInfo.InvariantCulture)
                    + " -Width " + width.ToString(CultureInfo.InvariantCulture) + " -Out " + Quote(target);
                RunResult run = await RunProcessAsync(args, null, token).ConfigureAwait(false);
                foreach (string line in run.Output)
                {
                    if (line.StartsWith("PAGES=")) int.TryParse(line.Substring(6), out result.PageCount);
                    else if (line.StartsWith("SIZE="))
                    {
                        string[] p = line.Substring(5).Split(new char[] { '|' });
                        if (p.Length == 2)
                        {
                            double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out result.PageWidth);
                            double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out result.PageHeight);
                        }
                    }
                }
                if (run.ExitCode == 0 && File.Exists(target) && new FileInfo(target).Length > 0)
                {
                    result.Success = true;
                    result.PageFile = target;
                }
                else
                {
                    result.Error = run.ErrorText;
                    if (string.IsNullOrWhiteSpace(result.Error)) result.Error = "PDF 渲染失败（退出码 " + run.ExitCode + "）。";
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { result.Error = ex.Message; App.LogException(ex); }
            return result;
        }

        /// <summary>
        /// Renders pages 1 through the smaller of pageCount and the document's page count, reusing
        /// non-empty cached images. onPage is called for every page, cached or new. If a renderer
        /// fails outside a store build, it is logged and the next one starts again from page 1,
        /// skipping pages already saved.
        /// </summary>
        public static async Task RenderThumbnailsAsync(string pdfPath, int pageCount, int width, Action<int, string> onPage, CancellationToken token)
        {
            if (pageCount <= 0) return;
            if (WindowsPdfRenderer.IsAvailable)
            {
                try
                {
                    await Task.Run(() =>
                    {
                        using (WindowsPdfDocument document = WindowsPdfRenderer.Load(pdfPath))
                        {
                            int limit = Math.Min(pageCount, document.PageCount);
                            for (int p = 1; p <= limit; p++)
                            {
                                token.ThrowIfCancellationRequested();
                                string target = PdfService.PageFile(pdfPath, p, width);
                                if (!File.Exists(target) || new FileInfo(target).Length == 0)
                                {
                                    BitmapSource bitmap = document.RenderPage(p - 1, width);
                                    PdfService.SavePng(bitmap, target);
                                }
                                // The callback runs on a thread-pool thread, not the caller's
                                // context.
                                if (onPage != null) onPage(p, target);
                            }
                        }
                    }, token).ConfigureAwait(false);
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { if (AppInfo.IsStoreBuild) throw; App.LogException(ex); }
            }
            if (PdfiumRenderer.IsAvailable)
            {
                try
                {
                    await Task.Run(() =>
                    {
                        using (PdfiumDocument document = PdfiumRenderer.Load(pdfPath, null))
                        {
                            int limit = Math.Min(pageCount, document.PageCount);
                            for (int p = 1; p <= limit; p++)
                            {
                                token.ThrowIfCancellationRequested();
                                string target = PdfService.PageFile(pdfPath, p, width);
                                if (!File.Exists(target) || new FileInfo(target).Length == 0)
                                {
                                    BitmapSource bitmap = document.RenderPage(p - 1, width);
                                    PdfService.SavePng(bitmap, target);
                                }
                                if (onPage != null) onPage(p, target);
                            }
                        }
                    }, token).ConfigureAwait(false);
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { if (AppInfo.IsStoreBuild) throw; App.LogException(ex); }
            }
            // The script gets the whole range 1..pageCount plus -SkipExisting, so existing images
            // are not redrawn. Unlike the in-process paths, pageCount is not clamped to the
            // document's page count here.
            PdfService.EnsureScript();
            string dir = PdfService.FolderFor(pdfPath);
            string args = "-NoProfile -ExecutionPolicy Bypass -File " + Quote(PdfService.ScriptPath)
                + " -Pdf " + Quote(pdfPath) + " -OutDir " + Quote(dir) + " -Start 1 -End " + pageCount.ToString(CultureInfo.InvariantCulture)
                + " -Width " + width.ToString(CultureInfo.InvariantCulture) + " -SkipExisting";
            // The script reports a PAGE= line and then a FILE= line; lastPage carries the number
            // from the first so the callback can pair it with the second.
            int lastPage = 0;
            // Called from the process output event on a background thread, with lines already
            // trimmed and non-empty.
            Action<string> lineHandler = line =>
            {
                if (line.StartsWith("PAGE=")) int.TryParse(line.Substring(5), out lastPage);
                else if (line.StartsWith("FILE=") && onPage != null) onPage(lastPage, line.Substring(5));
            };
            RunResult run = await RunProcessAsync(args, lineHandler, token).ConfigureAwait(false);
            // A failed script run is only logged; the caller gets no exception and no result.
            if (run.ExitCode != 0) App.LogException(new Exception("PDF 缩略图渲染失败: " + run.ErrorText));
        }

        /// <summary>
        /// ExitCode, stdout lines (trimmed, blanks dropped) and trimmed stderr text from one
        /// PowerShell run.
        /// </summary>
        private class RunResult
        {
            public int ExitCode;
            public List<string> Output = new List<string>();
            public string ErrorText;
        }

        /// <summary>
        /// Starts Windows PowerShell with the given arguments and waits for it on a thread-pool
        /// thread. Stdout and stderr are read through events, and each stdout line is stored and
        /// also passed to lineHandler as it arrives. The parameterless WaitForExit also waits for
        /// the redirected streams to drain, so Output is complete afterwards.
        /// </summary>
        private static Task<RunResult> RunProcessAsync(string arguments, Action<string> lineHandler, CancellationToken token)
        {
            return Task.Run(() =>
            {
                RunResult result = new RunResult();
                ProcessStartInfo si = new ProcessStartInfo();
                si.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe");
                si.Arguments = arguments;
                si.UseShellExecute = false;
                si.CreateNoWindow = true;
                si.WindowStyle = ProcessWindowStyle.Hidden;
                si.RedirectStandardOutput = true;
                si.RedirectStandardError = true;
                si.StandardOutputEncoding = Encoding.UTF8;
                si.StandardErrorEncoding = Encoding.UTF8;
                si.WorkingDirectory = BaseDir;
                // If the System32 path does not exist, the executable name is left to the normal
                // search path.
                if (!File.Exists(si.FileName)) si.FileName = "powershell.exe";
                using (Process process = new Process())
                {
                    process.StartInfo = si;
                    StringBuilder error = new StringBuilder();
                    process.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
                    {
                        // Stream events arrive on other threads, so the builder is locked both
                        // here and when read after exit.
                        if (e.Data != null) lock (error) error.AppendLine(e.Data);
                    };
                    process.OutputDataReceived += delegate(object s, DataReceivedEventArgs e)
                    {
                        if (e.Data == null) return;
                        string line = e.Data.Trim();
                        if (line.Length == 0) return;
                        lock (result.Output) result.Output.Add(line);
                        if (lineHandler != null) lineHandler(line);
                    };
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // Killing on cancellation ends WaitForExit early. The try covers a process
                    // that exits between the check and Kill, and disposing the registration stops
                    // the callback after the wait.
                    using (token.Register(delegate { try { if (!process.HasExited) process.Kill(); } catch { } }))
                        process.WaitForExit();
                    result.ExitCode = process.ExitCode;
                    lock (error) result.ErrorText = error.ToString().Trim();
                }
                // A killed run still records its exit code, but cancellation wins and the caller
                // sees OperationCanceledException.
                if (token.IsCancellationRequested) throw new OperationCanceledException(token);
                return result;
            }, token);
        }

        /// <summary>
        /// Wraps a value in double quotes and backslash-escapes embedded quotes; null becomes an
        /// empty quoted string. For example, C:\a b.pdf becomes "C:\a b.pdf".
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
        }
    }
}
