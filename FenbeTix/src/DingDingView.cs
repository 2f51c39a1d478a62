/*
 * Provides the data objects for thumbnails, decoded images, PDF metadata and display facts, plus
 * Win32 helpers and two PDF page renderers. The Win32 helpers place a window on its monitor in WPF
 * units, compare names with digits read as numbers, and set the desktop wallpaper. Both renderers
 * follow the same pattern: a static Load opens a file and returns a document object that reports
 * PageCount, answers GetPageInfo, renders a page with RenderPage(index, width) into a frozen
 * BitmapSource, and is released by Dispose. Every PDFium page call, engine start-up and document
 * close is serialised through one shared lock object. The Windows renderer blocks on WinRT async
 * operations, so its callers run it off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;
using System.Windows.Interop;

namespace FenbeTix
{
    // ---------- Data ----------

    public class ThumbItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for Thumbnail; it is the only property here that announces its changes.
        /// </summary>
        private ImageSource _thumbnail;
        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; set; }      // 文件名，或 "第 N 页"
        public string FullPath { get; set; }  // PDF 页为空
        public string Detail { get; set; }    // 尺寸 / 大小 / 页码区间
        public string Badge { get; set; }     // 左下角标记：GIF / PDF
        public bool IsPdfPage { get; set; }
        public int PageNumber { get; set; }   // 页码，从 1 开始

        /// <summary>
        /// A thumbnail can be assigned after the item is already bound, and the PropertyChanged
        /// raised here makes the bound image refresh. The other properties raise nothing, so a view
        /// sees their values only when it first reads them.
        /// </summary>
        public ImageSource Thumbnail
        {
            get { return _thumbnail; }
            set
            {
                // Comparison is by reference, so assigning the same ImageSource object again
                // raises no event, while a different but equal-looking image does.
                if (ReferenceEquals(_thumbnail, value)) return;
                _thumbnail = value;
                // The handler is copied to a local first, so a subscriber removed on another
                // thread between the null check and the call cannot cause a null invocation.
                PropertyChangedEventHandler h = PropertyChanged;
                if (h != null) h(this, new PropertyChangedEventArgs("Thumbnail"));
            }
        }
    }

    /// <summary>
    /// Holds the result of decoding one image file. A still image and a GIF share this shape:
    /// Bitmap is what gets shown, and Frames with FrameDelaysMs carry the animation.
    /// </summary>
    public class LoadedImage
    {
        public BitmapSource Bitmap;             // 显示用（GIF 为第 0 帧）
        public List<BitmapSource> Frames;       // 全部帧
        public List<int> FrameDelaysMs;         // 与 Frames 等长；null 表示非动图
        public string Format;
        public string ColorInfo;
        public BitmapMetadata Metadata;
        /// <summary>
        /// Width and height are kept as text, ready to display, not as numbers.
        /// </summary>
        public string PixelWidth;
        public string PixelHeight;

        /// <summary>
        /// A single-frame list counts as not animated. For example, a GIF with one frame gives
        /// Count 1, so this returns false.
        /// </summary>
        public bool IsAnimated { get { return Frames != null && Frames.Count > 1; } }
    }

    // PDF 元数据
    public class PdfMeta
    {
        /// <summary>
        /// Page count, page size and the path of the saved meta.json for one PDF, kept together so
        /// the file need not be opened again.
        /// </summary>
        public int PageCount;
        public double PageWidth;
        public double PageHeight;
        public string MetaPath; // 持久化的 meta.json 路径
    }

    /// <summary>
    /// Display strings for an info panel. Every field starts as "—", so a fact that cannot be read
    /// still shows a placeholder instead of an empty cell.
    /// </summary>
    public class ImageFacts
    {
        public string Name = "—";
        public string Format = "—";
        public string FileSize = "—";
        public string Modified = "—";
        public string Dimensions = "—";
        public string Color = "—";
        public string Folder = "—";
        public string Camera = "—";
        public string Taken = "—";
        public string Exposure = "—";
        public string Focal = "—";
        public string PageCount = "—";
        public string PageSize = "—";
        public string Dpi = "—";
    }

    // ---------- Native ----------

    static class Native
    {
        /// <summary>
        /// Layout mirrors the Win32 MONITORINFO struct. cbSize must be set to the struct size
        /// before GetMonitorInfo is called, which both callers below do.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags;
        }

        /// <summary>
        /// Edges are in physical pixels, and Right and Bottom are exclusive, so width is Right
        /// minus Left.
        /// </summary>
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SystemParametersInfo(uint action, uint param, string value, uint flags);

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string x, string y);

        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);

        /// <summary>
        /// Converts pixel rectangles to WPF units by dividing by GetScale. It needs a window that
        /// already has a handle, because without one it returns and leaves the window where it is.
        /// Any exception is swallowed, so a failed centering never stops the window from showing.
        /// </summary>
        public static void CenterOnMonitor(Window window)
        {
            try
            {
                var interop = new WindowInteropHelper(window);
                IntPtr hwnd = interop.Handle;
                if (hwnd == IntPtr.Zero) return;
                IntPtr monitor = MonitorFromWindow(hwnd, 2); // MONITOR_DEFAULTTONEAREST
                if (monitor == IntPtr.Zero) return;
                var info = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
                if (!GetMonitorInfo(monitor, ref info)) return;
                double scale = GetScale(window, hwnd);
                double workW = (info.rcWork.Right - info.rcWork.Left) / scale;
                double workH = (info.rcWork.Bottom - info.rcWork.Top) / scale;
                // The window is shrunk to leave a 24-unit margin inside the work area, but never
                // below MinWidth or MinHeight. It may therefore still overflow on a small screen.
                // A size that was never set is not-a-number, so the laid-out size stands in for it.
                double width = double.IsNaN(window.Width) ? window.ActualWidth : window.Width;
                double height = double.IsNaN(window.Height) ? window.ActualHeight : window.Height;
                if (width > workW - 24) window.Width = width = Math.Max(window.MinWidth, workW - 24);
                if (height > workH - 24) window.Height = height = Math.Max(window.MinHeight, workH - 24);
                // Worked example at scale 1.5 with a 1920×1040 px work area: workW is 1280. A
                // 1400-wide window exceeds 1256 and becomes 1256, so wpx is 1884 and x = Left +
                // round(36 / 2) = Left + 18.
                double wpx = width * scale, hpx = height * scale;
                int x = info.rcWork.Left + (int)Math.Round((info.rcWork.Right - info.rcWork.Left - wpx) / 2);
                int y = info.rcWork.Top + (int)Math.Round((info.rcWork.Bottom - info.rcWork.Top - hpx) / 2);
                // Pixel positions are divided back by the scale, so x = 18 becomes Left = 12
                // units.
                window.Left = x / scale;
                window.Top = y / scale;
            }
            catch { }
        }

        /// <summary>
        /// Returns the whole monitor rectangle (rcMonitor, which includes the taskbar) in WPF
        /// units. If the monitor cannot be queried, or anything throws, it falls back to a fixed
        /// 1280×720 rectangle at the origin.
        /// </summary>
        public static Rect MonitorBounds(Window window)
        {
            try
            {
                var interop = new WindowInteropHelper(window);
                IntPtr hwnd = interop.Handle;
                IntPtr monitor = MonitorFromWindow(hwnd, 2);
                if (monitor == IntPtr.Zero) return new Rect(0, 0, 1280, 720);
                var info = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
                if (!GetMonitorInfo(monitor, ref info)) return new Rect(0, 0, 1280, 720);
                double scale = GetScale(window, hwnd);
                return new Rect(info.rcMonitor.Left / scale, info.rcMonitor.Top / scale,
                    (info.rcMonitor.Right - info.rcMonitor.Left) / scale,
                    (info.rcMonitor.Bottom - info.rcMonitor.Top) / scale);
            }
            catch { return new Rect(0, 0, 1280, 720); }
        }

        /// <summary>
        /// GetDpiForWindow gives a first value, for example 144 / 96 = 1.5. When WPF already has a
        /// composition target, its device transform M11 replaces that value. A result of zero or
        /// less, such as from a DPI of 0, is forced to 1 so that the callers never divide by zero.
        /// </summary>
        private static double GetScale(Window window, IntPtr hwnd)
        {
            double scale = GetDpiForWindow(hwnd) / 96.0;
            try
            {
                var source = PresentationSource.FromVisual(window);
                if (source != null && source.CompositionTarget != null)
                    scale = source.CompositionTarget.TransformToDevice.M11;
            }
            catch {}
            if (scale <= 0) scale = 1;
            return scale;
        }

        /// <summary>
        /// StrCmpLogicalW reads runs of digits as numbers, so "page2" sorts before "page10". If the
        /// native call throws, the fallback is a culture-aware case-insensitive comparison, and
        /// that puts "page10" first.
        /// </summary>
        public static int NaturalCompare(string a, string b)
        {
            try { return StrCmpLogicalW(a, b); }
            catch { return string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase); }
        }

        /// <summary>
        /// SPIF_UPDATEINIFILE saves the wallpaper to the user profile, and SPIF_SENDCHANGE tells
        /// running windows about it. A false return means the call failed, and SetLastError keeps
        /// the Win32 error code for Marshal.GetLastWin32Error.
        /// </summary>
        public static bool SetWallpaper(string path)
        {
            const uint SPI_SETDESKWALLPAPER = 20;
            const uint SPIF_UPDATEINIFILE = 0x1;
            const uint SPIF_SENDCHANGE = 0x2;
            return SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, path, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
        }
    }

    // PDFium 进程内渲染（pdfium.dll 与程序同目录发布）

    public static class PdfiumRenderer
    {
        /// <summary>
        /// Bare file name. The loader resolves it at the first P/Invoke call, and IsAvailable
        /// checks for this same name in the application folder.
        /// </summary>
        private const string Dll = "pdfium.dll";

        // 防重入：渲染页面异步运行，可能与 Dispose/EnsureInitialized 重叠
        private static readonly object Sync = new object();
        /// <summary>
        /// Read and written only inside the Sync lock, so FPDF_InitLibrary runs at most once per
        /// process.
        /// </summary>
        private static bool _initialized;

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        private static extern void FPDF_InitLibrary();
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        private static extern void FPDF_DestroyLibrary();
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr FPDF_LoadDocument(byte[] filePath, byte[] password);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern void FPDF_CloseDocument(IntPtr document);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int FPDF_GetPageCount(IntPtr document);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern void FPDF_ClosePage(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern double FPDF_GetPageWidth(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern double FPDF_GetPageHeight(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern void FPDFBitmap_Destroy(IntPtr bitmap);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        private static extern int FPDF_GetLastError();

        /// <summary>
        /// Only checks that the file exists next to the executable. It does not load the library,
        /// so a damaged or wrong-architecture DLL still reports true here.
        /// </summary>
        public static bool IsAvailable
        {
            get
            {
                try
                {
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Dll);
                    return File.Exists(path);
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Starts the engine first, because PDFium needs FPDF_InitLibrary before any document call.
        /// The caller owns the returned document and must dispose it to close the native handle.
        /// </summary>
        public static PdfiumDocument Load(string path, string password = null)
        {
            EnsureInitialized();
            // FPDF_LoadDocument takes a NUL-terminated byte string, so the path is encoded as
            // UTF-8 and given an explicit terminator.
            byte[] pathBytes = Encoding.UTF8.GetBytes(path + "\0");
            // A null or empty password is passed as a null pointer, not as an empty string.
            byte[] passwordBytes = string.IsNullOrEmpty(password) ? null : Encoding.UTF8.GetBytes(password + "\0");
            IntPtr doc = FPDF_LoadDocument(pathBytes, passwordBytes);
            if (doc == IntPtr.Zero)
            {
                int err = FPDF_GetLastError();
                // 0=成功 1=未知 2=文件访问 3=格式错误 4=密码错误 5=安全错误 6=页面错误
                throw new InvalidDataException("PDF 打开失败（错误码 " + err + "）。文件可能已损坏或被加密。");
            }
            // The PdfiumDocument takes ownership of the handle and closes it in Dispose.
            return new PdfiumDocument(doc);
        }

        private static void EnsureInitialized()
        {
            lock (Sync)
            {
                if (_initialized) return;
                FPDF_InitLibrary();
                _initialized = true;
            }
        }

        /// <summary>
        /// Exposes the same object as Sync, so page loading, rendering and document closing in
        /// PdfiumDocument exclude one another and engine start-up.
        /// </summary>
        internal static object RenderLock { get { return Sync; } }
    }

    public sealed class PdfiumDocument : IDisposable
    {
        /// <summary>
        /// Native document handle; it is set to zero once closed.
        /// </summary>
        private IntPtr _document;
        private bool _disposed;

        public int PageCount { get; private set; }

        internal PdfiumDocument(IntPtr document)
        {
            _document = document;
            // The page count is read once here and cached; it does not change while the document
            // is open.
            PageCount = PdfiumRenderer.FPDF_GetPageCount(document);
        }

        /// <summary>
        /// Opens the page only to read its size, in PDF points, and closes it in finally even when
        /// reading throws. An index outside 0 to PageCount−1 makes FPDF_LoadPage return zero, which
        /// is reported as an InvalidDataException.
        /// </summary>
        public PdfPageInfo GetPageInfo(int pageIndex)
        {
            if (_disposed) throw new ObjectDisposedException("PdfiumDocument");
            lock (PdfiumRenderer.RenderLock)
            {
                IntPtr page = PdfiumRenderer.FPDF_LoadPage(_document, pageIndex);
                if (page == IntPtr.Zero) throw new InvalidDataException("PDF 页面不存在。");
                try
                {
                    double w = PdfiumRenderer.FPDF_GetPageWidth(page);
                    double h = PdfiumRenderer.FPDF_GetPageHeight(page);
                    return new PdfPageInfo(w, h);
                }
                finally { PdfiumRenderer.FPDF_ClosePage(page); }
            }
        }

        /// <summary>
        /// The width is clamped to 32–5000 pixels, and the height follows the page's aspect ratio.
        /// Example: a 595×842 pt page at width 800 gives h = round(800 × 842 / 595) = 1132 and a
        /// buffer of 800 × 1132 × 4 = 3,622,400 bytes.
        /// </summary>
        public BitmapSource RenderPage(int pageIndex, int targetWidth)
        {
            if (_disposed) throw new ObjectDisposedException("PdfiumDocument");
            if (targetWidth < 32) targetWidth = 32;
            if (targetWidth > 5000) targetWidth = 5000;
            lock (PdfiumRenderer.RenderLock)
            {
                IntPtr page = PdfiumRenderer.FPDF_LoadPage(_document, pageIndex);
                if (page == IntPtr.Zero) throw new InvalidDataException("PDF 页面不存在。");
                IntPtr bitmap = IntPtr.Zero;
                GCHandle handle = default(GCHandle);
                try
                {
                    double pageW = PdfiumRenderer.FPDF_GetPageWidth(page);
                    double pageH = PdfiumRenderer.FPDF_GetPageHeight(page);
                    if (pageW <= 0 || pageH <= 0) throw new InvalidDataException("PDF 页面尺寸无效。");
                    int w = targetWidth;
                    int h = (int)Math.Round(w * pageH / pageW);
                    if (h < 1) h = 1;
                    // The page is drawn into exactly w by h pixels, so a height capped at 12000
                    // changes the page's proportions. At the caps the buffer holds 5000 × 12000 ×
                    // 4 = 240,000,000 bytes, which still fits in an int.
                    if (h > 12000) h = 12000;
                    byte[] pixels = new byte[w * h * 4];
                    // The managed array is pinned, so PDFium can write straight into it at a fixed
                    // address. The bytes then go to BitmapSource.Create without a copy from native
                    // memory.
                    handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
                    // Format 4 is used with a stride of w × 4, matching the four-byte Bgra32
                    // layout read back below.
                    bitmap = PdfiumRenderer.FPDFBitmap_CreateEx(w, h, 4, handle.AddrOfPinnedObject(), w * 4);
                    if (bitmap == IntPtr.Zero) throw new InvalidOperationException("PDF 位图创建失败。");
                    // Rendering draws over the existing pixels, so filling them with opaque white
                    // first gives transparent page areas a white background instead of zeros.
                    PdfiumRenderer.FPDFBitmap_FillRect(bitmap, 0, 0, w, h, 0xFFFFFFFFu);
                    // rotate=0, flags=0 表示正常渲染
                    PdfiumRenderer.FPDF_RenderPageBitmap(bitmap, page, 0, 0, w, h, 0, 0);
                    BitmapSource bitmapSource = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, w * 4);
                    // Frozen so that a page rendered on a worker thread can be used on the UI
                    // thread.
                    bitmapSource.Freeze();
                    return bitmapSource;
                }
                finally
                {
                    // The PDFium bitmap points into the pinned array, so it is destroyed before
                    // the pin is released; the page is closed last.
                    if (bitmap != IntPtr.Zero) PdfiumRenderer.FPDFBitmap_Destroy(bitmap);
                    if (handle.IsAllocated) handle.Free();
                    PdfiumRenderer.FPDF_ClosePage(page);
                }
            }
        }

        /// <summary>
        /// Safe to call more than once. The handle is closed under the shared lock, so a render
        /// already running on another thread finishes before the document goes away.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_document != IntPtr.Zero)
            {
                lock (PdfiumRenderer.RenderLock)
                {
                    PdfiumRenderer.FPDF_CloseDocument(_document);
                    _document = IntPtr.Zero;
                }
            }
        }
    }

    // Windows 内置 PDF 引擎（Windows.Data.Pdf，WinRT），PdfService 首选

    public static class WindowsPdfRenderer
    {
        // Worked out once. Under Mono, and on Windows before 8.1, the WinRT type does not resolve.
        private static readonly Lazy<bool> Available = new Lazy<bool>(() =>
        {
            // Looks up the WinRT type by its assembly-qualified name instead of referencing it
            // directly, so a missing type gives false here and not a load failure.
            try { return Type.GetType("Windows.Data.Pdf.PdfDocument, Windows.Data.Pdf, ContentType=WindowsRuntime") != null; }
            catch { return false; }
        });

        /// <summary>
        /// The first read runs the check; later reads return the cached result.
        /// </summary>
        public static bool IsAvailable { get { return Available.Value; } }

        /// <summary>
        /// Blocks the calling thread until the document is open, so it must not run on the UI
        /// thread; PdfService calls it on a pool thread.
        /// </summary>
        public static WindowsPdfDocument Load(string path)
        {
            try
            {
                StorageFile file = Wait(StorageFile.GetFileFromPathAsync(path));
                return new WindowsPdfDocument(Wait(PdfDocument.LoadFromFileAsync(file)));
            }
            catch (Exception ex)
            {
                // Every failure, from the file lookup or from parsing, is rewrapped as an
                // InvalidDataException with the original exception kept as InnerException.
                throw new InvalidDataException("PDF 打开失败（" + ex.Message + "）。文件可能已损坏或被加密。", ex);
            }
        }

        // No AsTask here: wait for the Completed handler, then GetResults returns the result or
        // throws the operation's error.
        internal static T Wait<T>(Windows.Foundation.IAsyncOperation<T> operation)
        {
            using (var done = new System.Threading.ManualResetEventSlim())
            {
                // A WinRT operation that has already finished calls its Completed handler as soon
                // as one is assigned, so the wait cannot hang on a fast operation.
                operation.Completed = delegate { done.Set(); };
                done.Wait();
            }
            // GetResults is called after the event is disposed, on the waiting thread.
            return operation.GetResults();
        }

        /// <summary>
        /// Same pattern as Wait&lt;T&gt; for actions that return no value; GetResults here only
        /// turns a failure into an exception.
        /// </summary>
        internal static void Wait(Windows.Foundation.IAsyncAction action)
        {
            using (var done = new System.Threading.ManualResetEventSlim())
            {
                action.Completed = delegate { done.Set(); };
                done.Wait();
            }
            action.GetResults();
        }
    }

    public sealed class WindowsPdfDocument : IDisposable
    {
        /// <summary>
        /// Set to null by Dispose, and every method checks that null to throw
        /// ObjectDisposedException.
        /// </summary>
        private PdfDocument _document;

        public int PageCount { get; private set; }

        internal WindowsPdfDocument(PdfDocument document)
        {
            _document = document;
            PageCount = (int)document.PageCount;
        }

        /// <summary>
        /// The size is in the engine's own units (PdfPage.Size), which PdfService passes through
        /// unscaled.
        /// </summary>
        public PdfPageInfo GetPageInfo(int pageIndex)
        {
            if (_document == null) throw new ObjectDisposedException("WindowsPdfDocument");
            // The index is cast to uint for the WinRT API, and the page is disposed when the size
            // has been read.
            using (PdfPage page = _document.GetPage((uint)pageIndex))
            {
                // Read through reflection: the projected Windows.Foundation.Size lives in
                // System.Runtime.WindowsRuntime, which Windows provides at run time only.
                dynamic size = typeof(PdfPage).GetProperty("Size").GetValue(page);
                return new PdfPageInfo(size.Width, size.Height);
            }
        }

        /// <summary>
        /// Uses the same 32–5000 clamp on the width as the PDFium renderer, so both back ends
        /// produce comparable widths for one request.
        /// </summary>
        public BitmapSource RenderPage(int pageIndex, int targetWidth)
        {
            if (_document == null) throw new ObjectDisposedException("WindowsPdfDocument");
            if (targetWidth < 32) targetWidth = 32;
            if (targetWidth > 5000) targetWidth = 5000;
            using (PdfPage page = _document.GetPage((uint)pageIndex))
            using (InMemoryRandomAccessStream stream = new InMemoryRandomAccessStream())
            {
                // The height follows the page's aspect ratio; the options' default background is
                // white.
                PdfPageRenderOptions options = new PdfPageRenderOptions { DestinationWidth = (uint)targetWidth };
                WindowsPdfRenderer.Wait(page.RenderToStreamAsync(stream, options));
                // The render fills an in-memory stream with an encoded image. The stream is then
                // read back in full into a byte array for WPF to decode.
                byte[] bytes = new byte[stream.Size];
                using (DataReader reader = new DataReader(stream.GetInputStreamAt(0)))
                {
                    // LoadAsync must fill the reader's buffer before ReadBytes, which throws if
                    // fewer bytes are loaded than the array length.
                    WindowsPdfRenderer.Wait(reader.LoadAsync((uint)stream.Size));
                    reader.ReadBytes(bytes);
                }
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = new MemoryStream(bytes);
                // OnLoad decodes the whole image during EndInit, so the MemoryStream is no longer
                // needed once this returns.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                // Frozen so it can be handed from the rendering thread to the UI thread.
                bitmap.Freeze();
                return bitmap;
            }
        }

        /// <summary>
        /// Only drops the reference so that later calls throw ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            _document = null;
        }
    }

    /// <summary>
    /// Page size as reported by the engine that produced it: points for PDFium, PdfPage.Size units
    /// for the Windows engine. It is read-only after construction.
    /// </summary>
    public class PdfPageInfo
    {
        public double Width { get; private set; }
        public double Height { get; private set; }

        public PdfPageInfo(double width, double height)
        {
            Width = width;
            Height = height;
        }
    }

    public class PdfRunResult
    {
        public int PageCount;
        public double PageWidth;
        public double PageHeight;
        public string PageFile;
        public string Error;
        public bool Success;
    }
}
