/*
 * Builds and runs a borderless WPF viewer window for images and PDF documents. The constructor
 * loads settings, creates the window, loads the interface from an embedded XAML resource, binds
 * named elements to fields and then attaches handlers; WireEvents depends on the fields
 * BindControls fills, so that order must hold. Navigation state is the ordered path list `_files`
 * with `_fileIndex` and `_currentPath`. LoadCurrentAsync sends the current path to either the
 * image loader or the PDF loader, and each load captures `_loadVersion` so results that arrive
 * after a newer load began are dropped. The two kinds of content share one view state: zoom, pan
 * offset, rotation, flip and fit mode. ApplyFit, SetZoom and ClampTranslate apply that state
 * through a ScaleTransform and a TranslateTransform, while the sidebar shows either folder files
 * or PDF pages and fills its thumbnails in the background under cancellation tokens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using WinForms = System.Windows.Forms;

namespace FenbeTix
{
    /// <summary>
    /// Not a Window subclass: it creates and owns a plain Window instance, exposed through the
    /// Window property, and drives that window's content tree by hand.
    /// </summary>
    public class MainWindow
    {
        /// <summary>
        /// Root element loaded from the XAML resource. Named lookups, style resources and the
        /// margin adjustment for the maximized state all go through it.
        /// </summary>
        private FrameworkElement _root;
        private readonly string _initialPath;

        private Border _titleBar, _sidebar, _infoPanel, _toast;
        private Border _toolBar, _pdfBar, _statusBar;
        private Border _welcomePanel, _loadingPanel, _errorPanel;
        private Grid _viewport;
        private Image _mainImage;
        private Image _titleLogoImage;
        private Image _welcomeLogoImage;
        private TextBlock _titleFile;
        private TextBlock _folderPath, _folderCount, _folderHint;
        private TextBlock _loadingText, _errorText, _toastText;
        private TextBlock _zoomText, _statusZoomText;
        private TextBlock _statusMode, _statusPath, _statusIndex, _statusDims, _statusFormat, _statusSize;
        private TextBlock _infoName, _infoFormat, _infoSize, _infoModified, _infoDims, _infoColor, _infoDpi, _infoFolder;
        private TextBlock _infoCamera, _infoTaken, _infoExposure, _infoFocal, _infoPages, _infoPageSize;
        private TextBlock _pageTotal;
        private TextBlock _brandText, _welcomeTitle;
        private ListBox _thumbList;
        private TextBox _pageInput;
        private StackPanel _pdfInfoSection, _photoInfoSection;
        private StackPanel _recentSection;
        private WrapPanel _recentWrap;
        private Button _clearRecentButton;
        private Button _minButton, _maxButton, _closeButton;
        private Button _titleOpenButton;
        private Button _welcomeOpen, _welcomeFolder, _folderButton, _errorOpen;
        private Button _toolOpen, _toolPrev, _toolNext, _zoomOut, _zoomReset, _zoomIn, _fitButton, _rotateButton, _flipButton, _slideButton, _fullButton, _infoButton, _moreButton;
        private Button _pdfPrev, _pdfNext, _pdfFitWidth, _pdfFitPage, _infoClose;
        private Button _wallpaperButton, _convertButton, _printButton, _revealButton;
        private Button _statusZoomOut, _statusZoomReset, _statusZoomIn;
        private ScaleTransform _imageScale;
        private TranslateTransform _imageTranslate;

        /// <summary>
        /// Ordered list of every file the viewer can step through. It is naturally sorted when
        /// filled from a folder, `_fileIndex` points into it, and -1 means nothing is open.
        /// </summary>
        private readonly List<string> _files = new List<string>();
        private List<ThumbItem> _thumbs = new List<ThumbItem>();
        private int _fileIndex = -1;
        private string _currentPath, _folder;
        /// <summary>
        /// Tells what `_thumbs` and the sidebar currently hold: "folder" for files, "pdf" for
        /// pages, or the empty string, which forces the next caller to rebuild the sidebar.
        /// </summary>
        private string _thumbsMode = "";
        /// <summary>
        /// Raised while code assigns ItemsSource or SelectedIndex, so ThumbList_SelectionChanged
        /// does not treat a programmatic selection as a user click and reload the file.
        /// </summary>
        private bool _suppressSelection;

        /// <summary>
        /// Decoded result for the current non-PDF file. It is null while a PDF or nothing is shown;
        /// StopGif can replace its Bitmap with a single frame.
        /// </summary>
        private LoadedImage _loaded;
        private BitmapSource _pdfPageBitmap;
        private PdfMeta _pdfMeta;
        /// <summary>
        /// One-based page currently shown. SetPdfPageAsync clamps it to the range 1 to PageCount.
        /// </summary>
        private int _pdfPage = 1;
        /// <summary>
        /// Pixel width requested from the PDF renderer. ChoosePdfWidth sets it per document, and
        /// PdfQualityTimer_Tick can only raise it.
        /// </summary>
        private int _pdfWidth = 1800;
        /// <summary>
        /// Incremented for each page render request and when a new document loads. A render
        /// compares its captured value after awaiting and drops its bitmap if another request came
        /// later.
        /// </summary>
        private int _pdfRenderPageVersion;
        /// <summary>
        /// Width the displayed PDF bitmap was rendered at. When it differs from `_pdfWidth`,
        /// SetPdfPageAsync re-renders even the same page.
        /// </summary>
        private int _pdfBitmapWidth;

        /// <summary>
        /// Current scale factor shared by the image and the PDF page. ApplyFit limits it to 0.02–1
        /// in a window and to 4 in fullscreen; SetZoom limits it to 0.02–16.
        /// </summary>
        private double _zoom = 1.0;
        private int _rotation;
        private bool _flipH;
        /// <summary>
        /// When true, every viewport or window resize recomputes the zoom through ApplyFit; any
        /// free zoom through SetZoom clears it.
        /// </summary>
        private bool _fitMode = true;
        /// <summary>
        /// Chooses width-only fitting rather than whole-image fitting whenever ApplyFit is called
        /// with this flag.
        /// </summary>
        private bool _fitWidth;
        private bool _sidebarVisible = true;
        private bool _infoVisible = true;
        private bool _isPdf;

        private bool _isPanning;
        private Point _panStart;
        private Point _panOrigin;
        private bool _isFullscreen;
        private bool _slideshow;
        private bool _animating;
        private int _gifFrame;
        /// <summary>
        /// Generation counter for file loads. LoadCurrentAsync increments it, ShowWelcome bumps it
        /// to invalidate in-flight loads, and the loaders return early when their captured copy no
        /// longer matches.
        /// </summary>
        private int _loadVersion;
        /// <summary>
        /// All four are DispatcherTimers, so their Tick handlers run on the UI thread and may touch
        /// controls directly.
        /// </summary>
        private DispatcherTimer _gifTimer, _slideTimer, _toastTimer, _pdfQualityTimer;
        /// <summary>
        /// One source each for the PDF document and page renders, PDF page thumbnails, and folder
        /// thumbnails. Each is cancelled before being replaced and again when the window closes.
        /// </summary>
        private CancellationTokenSource _pdfCts, _pdfThumbCts, _thumbCts;
        private Popup _morePopup;
        /// <summary>
        /// Window state, bounds and Topmost flag recorded by EnterFullscreen, so ExitFullscreen can
        /// put the window back exactly as it was.
        /// </summary>
        private WindowState _stateBeforeFullscreen;
        private Rect _boundsBeforeFullscreen;
        private bool _topmostBeforeFullscreen;
        private AppSettings _settings;

        public Window Window { get; private set; }

        /// <summary>
        /// Setup order matters: the window must exist before the XAML is attached as its content,
        /// controls must be found before handlers reference them, and command states are set last
        /// from the empty initial state.
        /// </summary>
        public MainWindow(string initialPath)
        {
            _initialPath = initialPath;
            _settings = SettingsStore.Load();
            CreateWindow();
            LoadUi();
            BindControls();
            WireEvents();
            UpdateCommandStates();
        }

        private void CreateWindow()
        {
            // WindowStyle None removes the system frame; the WindowChrome set below keeps resize
            // borders, and the XAML title bar provides the caption.
            Window = new Window
            {
                Title = "丁丁看图",
                Width = 1320,
                Height = 840,
                MinWidth = 980,
                MinHeight = 640,
                WindowStartupLocation = WindowStartupLocation.Manual,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.CanResize,
                Background = new SolidColorBrush(Color.FromRgb(11, 15, 21)),
                UseLayoutRounding = true,
                SnapsToDevicePixels = true,
            };

            // The icon is optional. Any failure is swallowed and leaves Window.Icon null, so the
            // logo images assigned from it in BindControls then stay empty too.
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                using (var stream = assembly.GetManifestResourceStream("appicon.png"))
                {
                    if (stream != null)
                    {
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.StreamSource = stream;
                        // OnLoad decodes the whole stream during EndInit, which lets the using
                        // block dispose the stream safely. Freeze makes the bitmap read-only and
                        // shareable.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.EndInit();
                        bitmap.Freeze();
                        Window.Icon = bitmap;
                    }
                }
            }
            catch { }

            // CaptionHeight 0 gives the system no drag area, so TitleBar_MouseLeftButtonDown does
            // the dragging, while the 6-unit resize border still allows edge resizing.
            var chrome = new WindowChrome
            {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false,
            };
            WindowChrome.SetWindowChrome(Window, chrome);
        }

        private void LoadUi()
        {
            var asm = Assembly.GetExecutingAssembly();
            // A missing UI resource throws, and the constructor fails with it, because nothing
            // else can work without the loaded tree.
            using (var stream = asm.GetManifestResourceStream("MainWindow.xaml"))
            {
                if (stream == null) throw new InvalidOperationException("界面资源缺失。");
                _root = (FrameworkElement)System.Windows.Markup.XamlReader.Load(stream);
            }
            Window.Content = _root;
        }

        /// <summary>
        /// Returns null when the name is absent or the element has another type. Only some results
        /// are null-checked later, so WireEvents needs every button and panel it touches to exist
        /// in the XAML.
        /// </summary>
        private T Find<T>(string name) where T : class
        {
            return _root.FindName(name) as T;
        }

        private void BindControls()
        {
            _titleBar = Find<Border>("TitleBar");
            _sidebar = Find<Border>("Sidebar");
            _infoPanel = Find<Border>("InfoPanel");
            _toast = Find<Border>("Toast");
            _toolBar = Find<Border>("ToolBar");
            _pdfBar = Find<Border>("PdfBar");
            _statusBar = Find<Border>("StatusBar");
            _welcomePanel = Find<Border>("WelcomePanel");
            _loadingPanel = Find<Border>("LoadingPanel");
            _errorPanel = Find<Border>("ErrorPanel");
            _viewport = Find<Grid>("Viewport");
            _mainImage = Find<Image>("MainImage");
            _titleLogoImage = Find<Image>("TitleLogoImage");
            _welcomeLogoImage = Find<Image>("WelcomeLogoImage");
            // The title and welcome logos reuse the icon loaded in CreateWindow, so both show the
            // same image or nothing.
            if (_titleLogoImage != null) _titleLogoImage.Source = Window.Icon;
            if (_welcomeLogoImage != null) _welcomeLogoImage.Source = Window.Icon;
            _titleFile = Find<TextBlock>("TitleFile");
            _folderPath = Find<TextBlock>("FolderPath");
            _folderCount = Find<TextBlock>("FolderCount");
            _folderHint = Find<TextBlock>("FolderHint");
            _loadingText = Find<TextBlock>("LoadingText");
            _errorText = Find<TextBlock>("ErrorText");
            _toastText = Find<TextBlock>("ToastText");
            _zoomText = Find<TextBlock>("ZoomText");
            _statusZoomText = Find<TextBlock>("StatusZoomText");
            _statusMode = Find<TextBlock>("StatusMode");
            _statusPath = Find<TextBlock>("StatusPath");
            _statusIndex = Find<TextBlock>("StatusIndex");
            _statusDims = Find<TextBlock>("StatusDims");
            _statusFormat = Find<TextBlock>("StatusFormat");
            _statusSize = Find<TextBlock>("StatusSize");
            _infoName = Find<TextBlock>("InfoName");
            _infoFormat = Find<TextBlock>("InfoFormat");
            _infoSize = Find<TextBlock>("InfoSize");
            _infoModified = Find<TextBlock>("InfoModified");
            _infoDims = Find<TextBlock>("InfoDims");
            _infoColor = Find<TextBlock>("InfoColor");
            _infoDpi = Find<TextBlock>("InfoDpi");
            _infoFolder = Find<TextBlock>("InfoFolder");
            _infoCamera = Find<TextBlock>("InfoCamera");
            _infoTaken = Find<TextBlock>("InfoTaken");
            _infoExposure = Find<TextBlock>("InfoExposure");
            _infoFocal = Find<TextBlock>("InfoFocal");
            _infoPages = Find<TextBlock>("InfoPages");
            _infoPageSize = Find<TextBlock>("InfoPageSize");
            _pageTotal = Find<TextBlock>("PageTotal");
            _brandText = Find<TextBlock>("BrandText");
            _welcomeTitle = Find<TextBlock>("WelcomeTitle");
            _recentSection = Find<StackPanel>("RecentSection");
            _recentWrap = Find<WrapPanel>("RecentWrap");
            _clearRecentButton = Find<Button>("ClearRecentButton");
            if (_brandText != null) _brandText.Text = "丁丁看图";
            if (_welcomeTitle != null) _welcomeTitle.Text = "丁丁看图";
            _thumbList = Find<ListBox>("ThumbList");
            _pageInput = Find<TextBox>("PageInput");
            _pdfInfoSection = Find<StackPanel>("PdfInfoSection");
            _photoInfoSection = Find<StackPanel>("PhotoInfoSection");

            _minButton = Find<Button>("MinButton");
            _maxButton = Find<Button>("MaxButton");
            _closeButton = Find<Button>("CloseButton");
            _titleOpenButton = Find<Button>("TitleOpenButton");
            _welcomeOpen = Find<Button>("WelcomeOpen");
            _welcomeFolder = Find<Button>("WelcomeFolder");
            _folderButton = Find<Button>("FolderButton");
            _errorOpen = Find<Button>("ErrorOpenButton");
            _toolOpen = Find<Button>("ToolOpen");
            _toolPrev = Find<Button>("ToolPrev");
            _toolNext = Find<Button>("ToolNext");
            _zoomOut = Find<Button>("ZoomOut");
            _zoomReset = Find<Button>("ZoomReset");
            _zoomIn = Find<Button>("ZoomIn");
            _fitButton = Find<Button>("FitButton");
            _rotateButton = Find<Button>("RotateButton");
            _flipButton = Find<Button>("FlipButton");
            _slideButton = Find<Button>("SlideButton");
            _fullButton = Find<Button>("FullButton");
            _infoButton = Find<Button>("InfoButton");
            _moreButton = Find<Button>("MoreButton");
            _pdfPrev = Find<Button>("PdfPrev");
            _pdfNext = Find<Button>("PdfNext");
            _pdfFitWidth = Find<Button>("PdfFitWidth");
            _pdfFitPage = Find<Button>("PdfFitPage");
            _infoClose = Find<Button>("InfoCloseButton");
            _wallpaperButton = Find<Button>("WallpaperButton");
            _convertButton = Find<Button>("ConvertButton");
            _printButton = Find<Button>("PrintButton");
            _revealButton = Find<Button>("RevealButton");
            _statusZoomOut = Find<Button>("StatusZoomOut");
            _statusZoomReset = Find<Button>("StatusZoomReset");
            _statusZoomIn = Find<Button>("StatusZoomIn");

            _imageScale = Find<ScaleTransform>("ImageScale");
            _imageTranslate = Find<TranslateTransform>("ImageTranslate");

            // The GIF timer's Interval is not set here; StartGif and GifTimer_Tick set it from
            // each frame's delay before it runs.
            _gifTimer = new DispatcherTimer();
            _gifTimer.Tick += GifTimer_Tick;
            _slideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.4) };
            _slideTimer.Tick += SlideTimer_Tick;
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2000) };
            // Auto-hides the toast 2 seconds after it was last shown. ShowToast restarts this
            // timer on each call.
            _toastTimer.Tick += (s, e) => { _toastTimer.Stop(); _toast.Visibility = Visibility.Collapsed; };
            // Debounce for PDF sharpness: SetZoom restarts this timer, so a re-render is
            // considered only 550 ms after zooming stops.
            _pdfQualityTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(550) };
            _pdfQualityTimer.Tick += PdfQualityTimer_Tick;
        }

        private void WireEvents()
        {
            Window.SourceInitialized += OnSourceInitialized;
            Window.Loaded += OnWindowLoaded;
            Window.Closing += OnWindowClosing;
            // Both window and viewport size changes refit only while in fit mode; after a free
            // zoom, the zoom and pan are left as they are.
            Window.SizeChanged += (s, e) => { if (_fitMode) ApplyFit(_fitWidth); };
            Window.StateChanged += Window_StateChanged;
            Window.PreviewKeyDown += Window_PreviewKeyDown;
            Window.AllowDrop = true;
            Window.DragEnter += Window_DragEnter;
            Window.DragOver += Window_DragOver;
            Window.Drop += Window_Drop;
            // DragOver keeps showing the drop hint toast, so leaving the window without dropping
            // hides it at once instead of waiting for the timer.
            Window.DragLeave += (s, e) => { _toast.Visibility = Visibility.Collapsed; };

            _minButton.Click += (s, e) => Window.WindowState = WindowState.Minimized;
            _maxButton.Click += (s, e) => ToggleMaximize();
            _closeButton.Click += (s, e) => Window.Close();

            _titleBar.MouseLeftButtonDown += TitleBar_MouseLeftButtonDown;

            _clearRecentButton.Click += (s, e) =>
            {
                SettingsStore.ClearRecent();
                RefreshRecentUI();
                ShowToast("已清空最近打开记录");
            };

            _titleOpenButton.Click += (s, e) => OpenFile();
            _welcomeOpen.Click += (s, e) => OpenFile();
            _welcomeFolder.Click += (s, e) => OpenFolder();
            _folderButton.Click += (s, e) => OpenFolder();
            _errorOpen.Click += (s, e) => OpenFile();
            _toolOpen.Click += (s, e) => OpenFile();
            _toolPrev.Click += (s, e) => PrevFile();
            _toolNext.Click += (s, e) => NextFile();
            // 0.8 and 1.25 are reciprocals, so zooming out one step and then in one step returns
            // to the starting zoom.
            _zoomOut.Click += (s, e) => StepZoom(0.8);
            _zoomIn.Click += (s, e) => StepZoom(1.25);
            // The toolbar reset goes to 100%, while the status bar reset below calls FitToWindow,
            // so the two similar-looking buttons do different things.
            _zoomReset.Click += (s, e) => SetZoom(1.0, null);
            _statusZoomOut.Click += (s, e) => StepZoom(0.8);
            _statusZoomIn.Click += (s, e) => StepZoom(1.25);
            _statusZoomReset.Click += (s, e) => FitToWindow();
            _fitButton.Click += (s, e) => FitToWindow();
            _rotateButton.Click += (s, e) => Rotate();
            _flipButton.Click += (s, e) => Flip();
            _slideButton.Click += (s, e) => ToggleSlideshow();
            _fullButton.Click += (s, e) => ToggleFullscreen();
            _infoButton.Click += (s, e) => ToggleInfo();
            _infoClose.Click += (s, e) => ToggleInfo();
            _moreButton.Click += (s, e) => ShowMoreMenu();
            _pdfPrev.Click += (s, e) => ChangePdfPage(-1);
            _pdfNext.Click += (s, e) => ChangePdfPage(1);
            _pdfFitWidth.Click += (s, e) => FitPdfWidth();
            _pdfFitPage.Click += (s, e) => FitPdfPage();
            _wallpaperButton.Click += (s, e) => SetWallpaper();
            _convertButton.Click += (s, e) => SaveAs();
            _printButton.Click += (s, e) => PrintImage();
            _revealButton.Click += (s, e) => RevealInExplorer();

            _thumbList.SelectionChanged += ThumbList_SelectionChanged;
            _pageInput.KeyDown += PageInput_KeyDown;
            // Leaving the page box commits a typed page number when a PDF is open. Anything else,
            // such as text that isn't a number, puts the current page number back through
            // UpdatePdfLabels.
            _pageInput.LostFocus += (s, e) =>
            {
                int p;
                if (int.TryParse(_pageInput.Text, out p) && _isPdf) SetPdfPageAsync(p, true);
                else UpdatePdfLabels();
            };

            _viewport.MouseWheel += Viewport_MouseWheel;
            _viewport.MouseLeftButtonDown += Viewport_MouseLeftButtonDown;
            _viewport.MouseLeftButtonUp += Viewport_MouseLeftButtonUp;
            _viewport.MouseMove += Viewport_MouseMove;
            _viewport.SizeChanged += (s, e) => { if (_fitMode) ApplyFit(_fitWidth); };
        }

        /// <summary>
        /// The native handle exists only from SourceInitialized onward, so window attributes are
        /// applied here. Failures are ignored and leave the default frame.
        /// </summary>
        private void OnSourceInitialized(object sender, EventArgs e)
        {
            try
            {
                var hwnd = new WindowInteropHelper(Window).Handle;
                int dark = 1;
                Native.DwmSetWindowAttribute(hwnd, 20, ref dark, 4);
                int corner = 2;
                Native.DwmSetWindowAttribute(hwnd, 33, ref corner, 4);
            }
            catch { }
        }

        /// <summary>
        /// Placement is restored before any content loads, so the first fit uses the restored
        /// viewport size. An initial path that is neither a folder nor a file falls back to the
        /// welcome screen.
        /// </summary>
        private async void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            RestoreWindowPlacement();

            if (!string.IsNullOrWhiteSpace(_initialPath))
            {
                if (Directory.Exists(_initialPath))
                {
                    await LoadFolderAsync(_initialPath);
                }
                else if (File.Exists(_initialPath))
                {
                    await OpenPathAsync(_initialPath);
                }
                else
                {
                    ShowWelcome();
                }
            }
            else
            {
                ShowWelcome();
            }
        }

        /// <summary>
        /// Uses the saved placement only when its size is at least 400×300. Otherwise, or when
        /// anything throws, the window is centered on its monitor.
        /// </summary>
        private void RestoreWindowPlacement()
        {
            try
            {
                var p = _settings?.Window;
                if (p != null && p.Width >= 400 && p.Height >= 300)
                {
                    double left = p.Left, top = p.Top;
                    // 确保有一部分在屏幕内
                    double right = SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth;
                    // Clamps the saved origin so part of the window stays on the virtual screen.
                    // Example: screen 0–1920, width 1000, saved Left 3000 → min(3000, 1740)=1740,
                    // so 180 px remain visible; Top is kept between the screen top and 120 px
                    // above the bottom.
                    double bottom = SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight;
                    left = Math.Max(SystemParameters.VirtualScreenLeft - p.Width + 180, Math.Min(left, right - 180));
                    top = Math.Max(SystemParameters.VirtualScreenTop, Math.Min(top, bottom - 120));
                    Window.Left = left;
                    Window.Top = top;
                    // Size is capped to the virtual screen size, so a placement saved on a larger
                    // monitor setup still fits.
                    Window.Width = Math.Min(p.Width, SystemParameters.VirtualScreenWidth);
                    Window.Height = Math.Min(p.Height, SystemParameters.VirtualScreenHeight);
                    if (p.Maximized) Window.WindowState = WindowState.Maximized;
                    return;
                }
            }
            catch { }
            Native.CenterOnMonitor(Window);
        }

        private void SaveSettings()
        {
            try
            {
                if (_settings == null) return;
                // A maximized window reports RestoreBounds, so its normal-state size is what gets
                // saved, and the separate Maximized flag brings back the state.
                var rb = Window.WindowState == WindowState.Maximized ? Window.RestoreBounds :
                    new Rect(Window.Left, Window.Top, Window.ActualWidth, Window.ActualHeight);
                _settings.Window.Left = rb.Left;
                _settings.Window.Top = rb.Top;
                _settings.Window.Width = rb.Width;
                _settings.Window.Height = rb.Height;
                _settings.Window.Maximized = Window.WindowState == WindowState.Maximized;
                if (!string.IsNullOrEmpty(_folder)) _settings.LastFolder = _folder;
                SettingsStore.Save(_settings);
            }
            catch { }
        }

        /// <summary>
        /// Persists placement before cancelling work. Background thumbnail and PDF tasks are
        /// cancelled so their dispatcher callbacks do nothing after close begins.
        /// </summary>
        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            StopSlide();
            SaveSettings();
            if (_gifTimer != null) _gifTimer.Stop();
            if (_thumbCts != null) _thumbCts.Cancel();
            if (_pdfCts != null) _pdfCts.Cancel();
            if (_pdfThumbCts != null) _pdfThumbCts.Cancel();
        }

        /// <summary>
        /// The open call is not awaited. OpenPathAsync catches its own exceptions and shows them in
        /// the error panel.
        /// </summary>
        private void OpenFile()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "打开图片或 PDF",
                Filter = "支持的图像|*.jpg;*.jpeg;*.jpe;*.png;*.bmp;*.gif;*.tif;*.tiff;*.ico;*.tga;*.webp;*.pdf|图片文件|*.jpg;*.jpeg;*.jpe;*.png;*.bmp;*.gif;*.tif;*.tiff;*.ico;*.tga;*.webp|PDF 文档|*.pdf|所有文件|*.*",
                CheckFileExists = true,
                Multiselect = false,
            };
            if (dialog.ShowDialog(Window) == true)
            {
                OpenPathAsync(dialog.FileName);
            }
        }

        /// <summary>
        /// The dialog starts in the current folder when there is one. LoadFolderAsync is started
        /// without awaiting and reports its own errors.
        /// </summary>
        private void OpenFolder()
        {
            using (var dialog = new WinForms.FolderBrowserDialog())
            {
                dialog.Description = "选择一个包含图片或 PDF 的文件夹";
                dialog.ShowNewFolderButton = true;
                if (!string.IsNullOrEmpty(_folder)) dialog.SelectedPath = _folder;
                if (dialog.ShowDialog() == WinForms.DialogResult.OK)
                {
                    LoadFolderAsync(dialog.SelectedPath);
                }
            }
        }

        /// <summary>
        /// Enumerates before touching any state, so choosing an empty folder shows a message and
        /// leaves the current view and list untouched.
        /// </summary>
        private async Task LoadFolderAsync(string folder)
        {
            try
            {
                List<string> files = EnumerateFiles(folder);
                if (files.Count == 0)
                {
                    MessageBox.Show(Window, "这个文件夹里没有找到支持的图片或 PDF。", "丁丁看图", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                _files.Clear();
                _files.AddRange(files);
                _folder = folder;
                if (_settings != null) _settings.LastFolder = folder;
                // Clearing the mode makes BuildFolderSidebar the only source of the new sidebar;
                // the first file in natural order is then opened.
                _thumbsMode = "";
                _fileIndex = 0;
                _currentPath = _files[0];
                BuildFolderSidebar();
                await LoadCurrentAsync();
            }
            catch (Exception ex)
            {
                ShowError("无法打开文件夹：" + ex.Message);
            }
        }

        /// <summary>
        /// GetFullPath normalizes the path so the case-insensitive comparisons against enumerated
        /// folder paths match. Folders go to LoadFolderAsync, and unsupported extensions show an
        /// error without changing the list.
        /// </summary>
        private async Task OpenPathAsync(string path)
        {
            try
            {
                path = Path.GetFullPath(path);
                if (Directory.Exists(path))
                {
                    await LoadFolderAsync(path);
                    return;
                }
                if (!File.Exists(path)) throw new FileNotFoundException("文件不存在。", path);
                if (!ImageLoader.IsSupported(path))
                {
                    ShowError("暂不支持这种文件格式：\n" + Path.GetFileName(path));
                    return;
                }

                var dir = Path.GetDirectoryName(path);
                // The folder is re-listed when it differs from the current one, when the list is
                // empty, or when its first entry no longer exists on disk. Otherwise the existing
                // list and sidebar are kept.
                if (!string.Equals(dir, _folder, StringComparison.OrdinalIgnoreCase) ||
                    _files.Count == 0 || !File.Exists(_files[0]))
                {
                    _files.Clear();
                    _files.AddRange(EnumerateFiles(dir));
                    _folder = dir;
                    // The sidebar still lists the old folder, so it is rebuilt below.
                    _thumbsMode = "";
                    // EnumerateFiles skips hidden and system files, so a folder can list as empty;
                    // the opened file itself then becomes the only entry.
                    if (_files.Count == 0) _files.Add(path);
                }
                // A file missing from the list, for example one filtered out as hidden, is
                // appended at the end so `_fileIndex` is always valid afterwards.
                _fileIndex = _files.FindIndex(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
                if (_fileIndex < 0)
                {
                    _files.Add(path);
                    _fileIndex = _files.Count - 1;
                }
                _currentPath = path;
                // A folder sidebar already in place is kept; a PDF page sidebar or a cleared mode
                // is replaced with the folder listing.
                if (_thumbsMode != "folder")
                {
                    _thumbsMode = "";
                    BuildFolderSidebar();
                }
                await LoadCurrentAsync();
            }
            catch (Exception ex)
            {
                ShowError("无法打开文件：\n" + ex.Message);
            }
        }

        /// <summary>
        /// Lists top-level files only, keeping supported extensions and dropping hidden or system
        /// files. If reading attributes fails, the file is kept. The result is sorted with
        /// Native.NaturalCompare, and a missing folder gives an empty list.
        /// </summary>
        private static List<string> EnumerateFiles(string folder)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return list;
            foreach (var path in Directory.EnumerateFiles(folder))
            {
                if (!ImageLoader.IsSupported(path)) continue;
                try
                {
                    var attrs = File.GetAttributes(path);
                    if ((attrs & FileAttributes.Hidden) != 0 || (attrs & FileAttributes.System) != 0) continue;
                }
                catch { }
                list.Add(path);
            }
            list.Sort(Native.NaturalCompare);
            return list;
        }

        /// <summary>
        /// Each call takes a new version number and stops the pending PDF quality re-render. A
        /// cancellation is silent; other errors are logged always but shown only if this load is
        /// still the latest.
        /// </summary>
        private async Task LoadCurrentAsync()
        {
            if (string.IsNullOrEmpty(_currentPath)) return;
            var version = ++_loadVersion;
            _pdfQualityTimer.Stop();
            try
            {
                if (ImageLoader.IsPdf(_currentPath))
                    await LoadPdfAsync(_currentPath, version);
                else
                    await LoadImageAsync(_currentPath, version);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (version == _loadVersion) ShowError("无法打开这个文件：\n" + ex.Message);
                App.LogException(ex);
            }
        }

        /// <summary>
        /// Decoding runs on a thread-pool thread. When it finishes, a newer load may have started,
        /// so the version check drops this result before any state changes.
        /// </summary>
        private async Task LoadImageAsync(string path, int version)
        {
            ShowLoading(true, "正在解码图片…");
            LoadedImage loaded = await Task.Run(() => ImageLoader.Load(path, 0));
            if (version != _loadVersion) return;

            _isPdf = false;
            _pdfMeta = null;
            _pdfPageBitmap = null;
            _loaded = loaded;
            _rotation = 0;
            _flipH = false;
            _fitMode = true;
            _fitWidth = false;
            _gifFrame = 0;
            _animating = false;
            _imageTranslate.X = 0;
            _imageTranslate.Y = 0;
            _imageScale.ScaleX = 1;
            _imageScale.ScaleY = 1;

            // The bitmap is assigned before ApplyFit, which returns early when Source is null and
            // reads the pixel size from it.
            _mainImage.Source = loaded.Bitmap;
            _welcomePanel.Visibility = Visibility.Collapsed;
            _errorPanel.Visibility = Visibility.Collapsed;
            _pdfBar.Visibility = Visibility.Collapsed;
            _toast.Visibility = Visibility.Collapsed;
            _pageInput.Text = "1";
            _pageTotal.Text = "";
            // Switching from a PDF to an image cancels that document's page renders and thumbnail
            // renders.
            if (_pdfCts != null) _pdfCts.Cancel();
            if (_pdfThumbCts != null) _pdfThumbCts.Cancel();

            UpdateInfoForImage();
            ApplyFit(false);
            ShowLoading(false);
            UpdateCommandStates();
            UpdateWindowTitle();
            // Called after rotation and flip were reset, so an animated image always starts
            // playing when it opens.
            StartGif();

            // Added to the recent list only after a successful decode. The sidebar is rebuilt when
            // it held PDF pages or was cleared; otherwise only the highlighted item moves.
            SettingsStore.AddRecent(path);
            if (_thumbsMode != "folder" && _files.Count > 0)
            {
                BuildFolderSidebar();
            }
            else if (_thumbsMode == "folder")
            {
                SelectCurrentThumb();
            }
        }

        /// <summary>
        /// Creates one entry per listed file with name, extension badge and file size, then binds
        /// them under selection suppression and starts the thumbnail decodes.
        /// </summary>
        private void BuildFolderSidebar()
        {
            _thumbsMode = "folder";
            var items = new List<ThumbItem>();
            foreach (var file in _files)
            {
                var ext = Path.GetExtension(file).TrimStart('.').ToUpperInvariant();
                string detail = ext;
                // If the size can't be read, the detail falls back to the bare extension rather
                // than failing the whole list.
                try { detail = ext + " · " + ImageLoader.FormatSize(new FileInfo(file).Length); }
                catch { }
                // The badge keeps at most four characters of the upper-cased extension, e.g.
                // ".abcdef" → "ABCD".
                items.Add(new ThumbItem
                {
                    Name = Path.GetFileName(file),
                    FullPath = file,
                    Detail = detail,
                    Badge = ext.Length > 4 ? ext.Substring(0, 4) : ext,
                });
            }
            _thumbs = items;
            _suppressSelection = true;
            _thumbList.ItemsSource = items;
            _suppressSelection = false;
            _folderPath.Text = _folder;
            _folderPath.ToolTip = _folder;
            _folderCount.Text = _files.Count + " 个项目";
            _folderHint.Text = "点击缩略图切换";
            SelectCurrentThumb();
            // Fire-and-forget: the sidebar shows names right away and thumbnails appear as they
            // finish.
            LoadFolderThumbnailsAsync(items);
        }

        /// <summary>
        /// Cancels the previous batch, then decodes thumbnails for at most the first 600 entries,
        /// with a semaphore allowing three decodes at a time. PDF entries are only relabelled, and
        /// results are written on the dispatcher thread.
        /// </summary>
        private async void LoadFolderThumbnailsAsync(List<ThumbItem> items)
        {
            if (_thumbCts != null) _thumbCts.Cancel();
            var cts = new CancellationTokenSource();
            _thumbCts = cts;
            var semaphore = new SemaphoreSlim(3);
            var tasks = new List<Task>();
            int count = Math.Min(items.Count, 600);
            for (int i = 0; i < count; i++)
            {
                var thumbItem = items[i];
                if (ImageLoader.IsPdf(thumbItem.FullPath))
                {
                    thumbItem.Detail = "PDF 文档";
                    continue;
                }
                tasks.Add(Task.Run(async () =>
                {
                    // The wait sits outside the try, so a cancelled wait ends the task without
                    // reaching the finally and never releases a slot it didn't take.
                    await semaphore.WaitAsync(cts.Token).ConfigureAwait(false);
                    try
                    {
                        // Cancellation is checked before and after the decode, so a superseded
                        // batch neither starts new work nor writes into items that are no longer
                        // bound.
                        if (cts.IsCancellationRequested) return;
                        BitmapSource bmp = ImageLoader.LoadThumbnail(thumbItem.FullPath, 96);
                        if (cts.IsCancellationRequested) return;
                        await Window.Dispatcher.InvokeAsync(() =>
                        {
                            thumbItem.Thumbnail = bmp;
                            thumbItem.Detail = bmp.PixelWidth + " × " + bmp.PixelHeight + " · " +
                                Path.GetExtension(thumbItem.FullPath).TrimStart('.').ToUpperInvariant();
                        });
                    }
                    catch (OperationCanceledException) { }
                    catch
                    {
                        // Any decode failure replaces the detail with a cannot-preview label,
                        // posted without waiting.
                        Window.Dispatcher.BeginInvoke(new Action(() => { thumbItem.Detail = "无法预览"; }));
                    }
                    finally { semaphore.Release(); }
                }, cts.Token));
            }
            // Exceptions from cancelled or failed tasks are already handled per item, so WhenAll's
            // exception is ignored. The semaphore is disposed only after every task has finished
            // with it.
            try { await Task.WhenAll(tasks); } catch { }
            semaphore.Dispose();
        }

        /// <summary>
        /// In PDF mode it matches the current page number, otherwise the current path
        /// (case-insensitive). Selection is suppressed so highlighting doesn't trigger a load, and
        /// the item is scrolled into view.
        /// </summary>
        private void SelectCurrentThumb()
        {
            if (_thumbs == null || _thumbs.Count == 0) return;
            int index = -1;
            if (_thumbsMode == "pdf" && _isPdf)
                index = _thumbs.FindIndex(t => t.IsPdfPage && t.PageNumber == _pdfPage);
            else
                index = _thumbs.FindIndex(t => string.Equals(t.FullPath, _currentPath, StringComparison.OrdinalIgnoreCase));
            if (index < 0) return;
            _suppressSelection = true;
            _thumbList.SelectedIndex = index;
            _suppressSelection = false;
            _thumbList.ScrollIntoView(_thumbs[index]);
        }

        /// <summary>
        /// A PDF page item jumps to that page and refits. A file item loads that file unless it is
        /// already the displayed non-PDF file; paths that aren't in `_files` are ignored.
        /// </summary>
        private async void ThumbList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressSelection) return;
            var item = _thumbList.SelectedItem as ThumbItem;
            if (item == null) return;
            if (item.IsPdfPage)
            {
                if (_isPdf) await SetPdfPageAsync(item.PageNumber, true);
                return;
            }
            int index = _files.FindIndex(p => string.Equals(p, item.FullPath, StringComparison.OrdinalIgnoreCase));
            if (index < 0) return;
            if (index == _fileIndex && !_isPdf) return;
            _fileIndex = index;
            _currentPath = item.FullPath;
            await LoadCurrentAsync();
        }

        /// <summary>
        /// Fits the pixel size into the viewport minus a 48×64 border. Example: viewport 1048×764,
        /// image 4000×3000 → zoom min(0.25, 0.2333)=0.2333, offsets X=(1048−933)/2≈57 and Y=32;
        /// zoom is capped at 1 in a window, at 4 in fullscreen, and floored at 0.02.
        /// </summary>
        private void ApplyFit(bool widthOnly)
        {
            if (_mainImage.Source == null) return;
            UpdateImageSize();
            // Viewport sizes below 100 count as 100, so a fit computed before layout, when
            // ActualWidth is 0, still gives a usable zoom.
            double vw = Math.Max(100, _viewport.ActualWidth);
            double vh = Math.Max(100, _viewport.ActualHeight);
            double iw = _mainImage.Width;
            double ih = _mainImage.Height;
            if (iw <= 0 || ih <= 0) return;

            double availW = Math.Max(80, vw - 48);
            double availH = Math.Max(80, vh - 64);
            double zoom = widthOnly ? availW / iw : Math.Min(availW / iw, availH / ih);
            if (zoom > 1 && !_isFullscreen) zoom = 1;
            if (_isFullscreen && zoom > 4) zoom = 4;
            if (zoom < 0.02) zoom = 0.02;

            _fitMode = true;
            _fitWidth = widthOnly;
            _zoom = zoom;
            _imageScale.ScaleX = zoom;
            _imageScale.ScaleY = zoom;
            // When a width-only fit makes the image taller than the viewport, it is pinned to a
            // fixed top offset instead of centered, so the top of the page shows first.
            if (widthOnly && ih * zoom > vh)
            {
                _imageTranslate.X = (vw - iw * zoom) / 2;
                _imageTranslate.Y = _isFullscreen ? 8 : 58;
            }
            else
            {
                _imageTranslate.X = (vw - iw * zoom) / 2;
                _imageTranslate.Y = (vh - ih * zoom) / 2;
            }
            UpdateZoomLabels();
            _statusMode.Text = widthOnly ? "适应宽度" : "适应窗口";
        }

        /// <summary>
        /// Sets the Image element to the bitmap's pixel dimensions, so its layout size doesn't
        /// depend on the file's DPI and `_zoom` maps pixels directly to screen units.
        /// </summary>
        private void UpdateImageSize()
        {
            if (_mainImage == null || _mainImage.Source == null) return;
            var bs = _mainImage.Source as BitmapSource;
            if (bs == null) return;
            _mainImage.Width = bs.PixelWidth;
            _mainImage.Height = bs.PixelHeight;
        }

        /// <summary>
        /// For PDFs the same command means a whole-page fit; for images it is a whole-image fit.
        /// </summary>
        private void FitToWindow()
        {
            if (!_isPdf)
            {
                _fitMode = true;
                _fitWidth = false;
                ApplyFit(false);
            }
            else FitPdfPage();
        }

        /// <summary>
        /// Clamps to 0.02–16 and ignores changes under 0.0001. With an anchor, the image point
        /// under it stays put: translate 100, old zoom 0.5, anchor 300 → image x 400, new zoom 1 →
        /// translate −100, so pixel 400 is still at 300. Without an anchor, the image is centered.
        /// </summary>
        private void SetZoom(double zoom, Point? anchor)
        {
            if (_mainImage.Source == null) return;
            if (zoom < 0.02) zoom = 0.02;
            if (zoom > 16) zoom = 16;
            // This early return also leaves fit mode unchanged when the requested zoom equals the
            // current one.
            if (Math.Abs(zoom - _zoom) < 0.0001) return;
            UpdateImageSize();
            if (anchor != null)
            {
                Point pt = anchor.Value;
                double old = _zoom;
                double ix = (pt.X - _imageTranslate.X) / old;
                double iy = (pt.Y - _imageTranslate.Y) / old;
                _imageTranslate.X = pt.X - ix * zoom;
                _imageTranslate.Y = pt.Y - iy * zoom;
            }
            else
            {
                double vw = _viewport.ActualWidth;
                double vh = _viewport.ActualHeight;
                _imageTranslate.X = (vw - _mainImage.Width * zoom) / 2;
                _imageTranslate.Y = (vh - _mainImage.Height * zoom) / 2;
            }
            _zoom = zoom;
            _imageScale.ScaleX = zoom;
            _imageScale.ScaleY = zoom;
            // Any explicit zoom leaves fit mode, so later resizes keep this zoom.
            _fitMode = false;
            ClampTranslate();
            UpdateZoomLabels();
            _statusMode.Text = "自由缩放";
            // For PDFs, each zoom restarts the quality timer, so a sharper re-render is considered
            // only after zooming pauses.
            if (_isPdf)
            {
                _pdfQualityTimer.Stop();
                _pdfQualityTimer.Start();
            }
        }

        /// <summary>
        /// Anchors at the viewport center, so button and keyboard zoom keep the view's center fixed
        /// rather than recentering the image.
        /// </summary>
        private void StepZoom(double factor)
        {
            if (_mainImage.Source == null) return;
            Point center = new Point(_viewport.ActualWidth / 2, _viewport.ActualHeight / 2);
            SetZoom(_zoom * factor, center);
        }

        /// <summary>
        /// On each axis, an image smaller than the viewport is centered. A larger one is kept so no
        /// gap shows at an edge: viewport 1000 and scaled width 1500 allow X from −500 to 0.
        /// </summary>
        private void ClampTranslate()
        {
            if (_mainImage.Source == null) return;
            UpdateImageSize();
            double w = _mainImage.Width * _zoom;
            double h = _mainImage.Height * _zoom;
            double vw = _viewport.ActualWidth;
            double vh = _viewport.ActualHeight;
            if (w <= vw) _imageTranslate.X = (vw - w) / 2;
            else
            {
                if (_imageTranslate.X > 0) _imageTranslate.X = 0;
                if (_imageTranslate.X < vw - w) _imageTranslate.X = vw - w;
            }
            if (h <= vh) _imageTranslate.Y = (vh - h) / 2;
            else
            {
                if (_imageTranslate.Y > 0) _imageTranslate.Y = 0;
                if (_imageTranslate.Y < vh - h) _imageTranslate.Y = vh - h;
            }
        }

        /// <summary>
        /// Shown as a rounded percentage, e.g. zoom 0.2333 → "23%".
        /// </summary>
        private void UpdateZoomLabels()
        {
            string text = Math.Round(_zoom * 100) + "%";
            if (_zoomText != null) _zoomText.Text = text;
            if (_statusZoomText != null) _statusZoomText.Text = text;
        }

        /// <summary>
        /// Animation is frozen on its current frame first, because animation frames are shown
        /// untransformed. Rotation steps through 0, 90, 180 and 270 and wraps back to 0.
        /// </summary>
        private void Rotate()
        {
            if (_mainImage.Source == null) return;
            StopGif(true);
            _rotation = (_rotation + 90) % 360;
            RebuildDisplayBitmap();
            ShowToast("旋转 90°");
        }

        /// <summary>
        /// Each call toggles the horizontal mirror; like rotation, it freezes a running animation
        /// on its current frame.
        /// </summary>
        private void Flip()
        {
            if (_mainImage.Source == null) return;
            StopGif(true);
            _flipH = !_flipH;
            RebuildDisplayBitmap();
            ShowToast(_flipH ? "已水平翻转" : "已恢复方向");
        }

        /// <summary>
        /// Always rebuilds from the untransformed source, so repeated rotations don't stack
        /// transformed bitmaps. Width and height swap at 90°, so the fit or clamp is redone.
        /// </summary>
        private void RebuildDisplayBitmap()
        {
            BitmapSource src = _isPdf ? _pdfPageBitmap : (_loaded != null ? _loaded.Bitmap : null);
            if (src == null) return;
            _mainImage.Source = ApplyUserTransform(src);
            UpdateImageSize();
            if (_fitMode) ApplyFit(_fitWidth);
            else ClampTranslate();
            UpdateZoomLabels();
            if (!_isPdf) UpdateInfoForImage();
        }

        /// <summary>
        /// Flip is added before rotation in the group. With neither active, the source is returned
        /// unchanged, without a copy; otherwise the frozen TransformedBitmap is returned.
        /// </summary>
        private BitmapSource ApplyUserTransform(BitmapSource src)
        {
            if (src == null) return null;
            var tg = new TransformGroup();
            if (_flipH) tg.Children.Add(new ScaleTransform(-1, 1));
            if (_rotation != 0) tg.Children.Add(new RotateTransform(_rotation));
            if (tg.Children.Count == 0) return src;
            var tb = new TransformedBitmap(src, tg);
            tb.Freeze();
            return tb;
        }

        /// <summary>
        /// Copy, save, print and wallpaper use this, so they match the on-screen rotation and flip
        /// but not the zoom or pan.
        /// </summary>
        private BitmapSource GetExportBitmap()
        {
            BitmapSource src = _isPdf ? _pdfPageBitmap : (_loaded != null ? _loaded.Bitmap : null);
            return ApplyUserTransform(src);
        }

        /// <summary>
        /// Plays only when the loaded image has frames and no rotation or flip is applied. Frame
        /// delays are floored at 40 ms, so a delay of 0 or 10 becomes 40.
        /// </summary>
        private void StartGif()
        {
            StopGif(false);
            if (_loaded == null || !_loaded.IsAnimated || _loaded.Frames == null) return;
            if (_rotation != 0 || _flipH) return;
            _animating = true;
            _gifFrame = 0;
            _gifTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(40, _loaded.FrameDelaysMs[0]));
            _gifTimer.Start();
        }

        /// <summary>
        /// Stops itself if the image changed or animation was turned off. Otherwise it shows the
        /// next frame, wrapping modulo the frame count, and sets the interval to that frame's
        /// delay.
        /// </summary>
        private void GifTimer_Tick(object sender, EventArgs e)
        {
            if (_loaded == null || !_loaded.IsAnimated || !_animating)
            {
                _gifTimer.Stop();
                return;
            }
            _gifFrame = (_gifFrame + 1) % _loaded.Frames.Count;
            _mainImage.Source = _loaded.Frames[_gifFrame];
            _gifTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(40, _loaded.FrameDelaysMs[_gifFrame]));
        }

        /// <summary>
        /// With keepCurrentFrame, the shown frame becomes the static bitmap and the frame list is
        /// dropped, so StartGif won't animate this image again until it is reloaded.
        /// </summary>
        private void StopGif(bool keepCurrentFrame)
        {
            _gifTimer.Stop();
            if (!_animating) return;
            _animating = false;
            if (keepCurrentFrame && _loaded != null && _loaded.Frames != null && _loaded.Frames.Count > 0)
            {
                _loaded.Bitmap = _loaded.Frames[_gifFrame];
                _loaded.Frames = null;
                _loaded.FrameDelaysMs = null;
            }
        }

        /// <summary>
        /// One notch zooms by 1.12 or by its reciprocal, so an in-notch followed by an out-notch
        /// restores the zoom; Shift uses the coarser 1.25 and 0.8. The zoom is anchored at the
        /// cursor.
        /// </summary>
        private void Viewport_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_mainImage.Source == null) return;
            double factor = e.Delta > 0 ? 1.12 : 0.8928571428571428;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                factor = e.Delta > 0 ? 1.25 : 0.8;
            }
            SetZoom(_zoom * factor, e.GetPosition(_viewport));
            e.Handled = true;
        }

        /// <summary>
        /// Clicks on buttons, text boxes or scroll bars are left to those controls. A double-click
        /// switches between fit and 100%; a single click starts panning with mouse capture, so the
        /// drag continues outside the viewport.
        /// </summary>
        private void Viewport_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_mainImage.Source == null) return;
            if (IsInteractive(e.OriginalSource)) return;
            if (e.ClickCount == 2)
            {
                if (_fitMode) SetZoom(1.0, null);
                else FitToWindow();
                e.Handled = true;
                return;
            }
            _isPanning = true;
            _panStart = e.GetPosition(_viewport);
            _panOrigin = new Point(_imageTranslate.X, _imageTranslate.Y);
            _viewport.CaptureMouse();
            _viewport.Cursor = Cursors.Hand;
            e.Handled = true;
        }

        private void Viewport_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isPanning) return;
            _isPanning = false;
            _viewport.ReleaseMouseCapture();
            _viewport.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// The new offset is the start offset plus the mouse movement since the press, then
        /// clamped, so fast drags can't push the image past its edges.
        /// </summary>
        private void Viewport_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isPanning || e.LeftButton != MouseButtonState.Pressed) return;
            Point p = e.GetPosition(_viewport);
            _imageTranslate.X = _panOrigin.X + (p.X - _panStart.X);
            _imageTranslate.Y = _panOrigin.Y + (p.Y - _panStart.Y);
            ClampTranslate();
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element and reports whether any ancestor is a
        /// button, text box or scroll bar.
        /// </summary>
        private static bool IsInteractive(object source)
        {
            DependencyObject d = source as DependencyObject;
            while (d != null)
            {
                if (d is ButtonBase || d is TextBox || d is ScrollBar) return true;
                d = VisualTreeHelper.GetParent(d);
            }
            return false;
        }

        /// <summary>
        /// Builds file facts through ImageLoader and fills the info panel and status bar. An
        /// exception leaves the fields as they were.
        /// </summary>
        private void UpdateInfoForImage()
        {
            if (_loaded == null) { ClearInfo(); return; }
            try
            {
                var facts = ImageLoader.BuildFacts(_currentPath, _loaded);
                SetInfo(facts);
                if (_pdfInfoSection != null) _pdfInfoSection.Visibility = Visibility.Collapsed;
                if (_photoInfoSection != null) _photoInfoSection.Visibility = Visibility.Visible;
                _statusPath.Text = _currentPath;
                // The index is shown one-based, e.g. `_fileIndex` 0 of 12 → "1 / 12".
                _statusIndex.Text = (_fileIndex + 1) + " / " + _files.Count;
                _statusDims.Text = facts.Dimensions;
                _statusFormat.Text = facts.Format;
                _statusSize.Text = facts.FileSize;
                _statusMode.Text = _fitMode ? (_fitWidth ? "适应宽度" : "适应窗口") : "自由缩放";
            }
            catch { }
        }

        private void SetInfo(ImageFacts f)
        {
            _infoName.Text = f.Name;
            _infoFormat.Text = f.Format;
            _infoSize.Text = f.FileSize;
            _infoModified.Text = f.Modified;
            _infoDims.Text = f.Dimensions;
            _infoColor.Text = f.Color;
            _infoDpi.Text = f.Dpi;
            _infoFolder.Text = f.Folder;
            _infoFolder.ToolTip = f.Folder;
            _infoCamera.Text = f.Camera;
            _infoTaken.Text = f.Taken;
            _infoExposure.Text = f.Exposure;
            _infoFocal.Text = f.Focal;
            _infoPages.Text = f.PageCount;
            _infoPageSize.Text = f.PageSize;
        }

        /// <summary>
        /// Puts a dash in every info field and hides both the photo and PDF sections, as used for
        /// the welcome state or a missing image.
        /// </summary>
        private void ClearInfo()
        {
            TextBlock[] all = new[] { _infoName, _infoFormat, _infoSize, _infoModified, _infoDims, _infoColor, _infoDpi, _infoFolder, _infoCamera, _infoTaken, _infoExposure, _infoFocal, _infoPages, _infoPageSize };
            foreach (var t in all) t.Text = "—";
            if (_pdfInfoSection != null) _pdfInfoSection.Visibility = Visibility.Collapsed;
            if (_photoInfoSection != null) _photoInfoSection.Visibility = Visibility.Collapsed;
        }

        private void UpdateWindowTitle()
        {
            if (string.IsNullOrEmpty(_currentPath))
            {
                Window.Title = "丁丁看图";
                _titleFile.Text = "轻快查看每一种图像格式";
                return;
            }
            var name = Path.GetFileName(_currentPath);
            _titleFile.Text = name;
            _titleFile.ToolTip = _currentPath;
            Window.Title = "丁丁看图 - " + name;
        }

        /// <summary>
        /// Image commands follow whether a bitmap is displayed, so ShowError, which clears the
        /// Source, disables them. Previous, next and slideshow need at least two files, and the PDF
        /// page buttons follow the page range.
        /// </summary>
        private void UpdateCommandStates()
        {
            bool hasImage = _mainImage != null && _mainImage.Source != null;
            bool multi = _files.Count > 1;
            _toolPrev.IsEnabled = multi;
            _toolNext.IsEnabled = multi;
            _zoomIn.IsEnabled = hasImage;
            _zoomOut.IsEnabled = hasImage;
            _zoomReset.IsEnabled = hasImage;
            _statusZoomIn.IsEnabled = hasImage;
            _statusZoomOut.IsEnabled = hasImage;
            _statusZoomReset.IsEnabled = hasImage;
            _fitButton.IsEnabled = hasImage;
            _rotateButton.IsEnabled = hasImage;
            _flipButton.IsEnabled = hasImage;
            _slideButton.IsEnabled = multi;
            _fullButton.IsEnabled = hasImage;
            _infoButton.IsEnabled = hasImage;
            _wallpaperButton.IsEnabled = hasImage;
            _convertButton.IsEnabled = hasImage;
            _printButton.IsEnabled = hasImage;
            _revealButton.IsEnabled = !string.IsNullOrEmpty(_currentPath);
            _pdfPrev.IsEnabled = _isPdf && _pdfPage > 1;
            _pdfNext.IsEnabled = _isPdf && _pdfMeta != null && _pdfPage < _pdfMeta.PageCount;
        }

        /// <summary>
        /// Wraps around: with 5 files at index 0, (0−1+5)%5 = 4 selects the last file. With fewer
        /// than two files it does nothing.
        /// </summary>
        private async void PrevFile()
        {
            if (_files.Count < 2) return;
            _fileIndex = (_fileIndex - 1 + _files.Count) % _files.Count;
            _currentPath = _files[_fileIndex];
            await LoadCurrentAsync();
        }

        /// <summary>
        /// Wraps from the last file back to the first, which is also how the slideshow loops.
        /// </summary>
        private async void NextFile()
        {
            if (_files.Count < 2) return;
            _fileIndex = (_fileIndex + 1) % _files.Count;
            _currentPath = _files[_fileIndex];
            await LoadCurrentAsync();
        }

        /// <summary>
        /// Bumps the load version so in-flight loads drop their results, cancels all background
        /// work, then resets navigation, sidebar, status and info to the empty state.
        /// </summary>
        private void ShowWelcome()
        {
            _loadVersion++;
            if (_pdfCts != null) _pdfCts.Cancel();
            if (_pdfThumbCts != null) _pdfThumbCts.Cancel();
            if (_thumbCts != null) _thumbCts.Cancel();
            _isPdf = false;
            _loaded = null;
            _pdfMeta = null;
            _pdfPageBitmap = null;
            _files.Clear();
            _fileIndex = -1;
            _currentPath = null;
            _folder = null;
            _thumbsMode = "";
            _thumbs = new List<ThumbItem>();
            _thumbList.ItemsSource = null;
            _mainImage.Source = null;
            _welcomePanel.Visibility = Visibility.Visible;
            _errorPanel.Visibility = Visibility.Collapsed;
            _pdfBar.Visibility = Visibility.Collapsed;
            _loadingPanel.Visibility = Visibility.Collapsed;
            _titleFile.Text = "轻快查看每一种图像格式";
            _folderPath.Text = "尚未打开文件夹";
            _folderCount.Text = "—";
            _folderHint.Text = "点击缩略图切换";
            _statusPath.Text = "就绪";
            _statusIndex.Text = "";
            _statusDims.Text = "—";
            _statusFormat.Text = "—";
            _statusSize.Text = "—";
            _statusMode.Text = "适应窗口";
            ClearInfo();
            UpdateCommandStates();
            UpdateWindowTitle();
            RefreshRecentUI();
        }

        /// <summary>
        /// Rebuilds up to 8 buttons from the recent list, skipping paths that no longer exist
        /// without counting them. The section and its clear button are hidden when none remain.
        /// </summary>
        private void RefreshRecentUI()
        {
            if (_recentWrap == null || _recentSection == null) return;
            _recentWrap.Children.Clear();
            int added = 0;
            if (_settings != null && _settings.RecentFiles != null)
            {
                foreach (var path in _settings.RecentFiles)
                {
                    if (added >= 8) break;
                    if (!File.Exists(path)) continue;
                    string name = Path.GetFileName(path);
                    var btn = new Button
                    {
                        Style = _root.Resources["GhostButton"] as Style,
                        Margin = new Thickness(0, 0, 7, 7),
                        Padding = new Thickness(10, 6, 10, 6),
                        MaxWidth = 210,
                        ToolTip = path,
                    };
                    var tb = new TextBlock
                    {
                        Text = name,
                        FontFamily = new FontFamily("Microsoft YaHei UI"),
                        FontSize = 10.5,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        MaxWidth = 180,
                    };
                    btn.Content = tb;
                    string captured = path;
                    // Each button opens its own captured path through OpenPathAsync, which handles
                    // folders, unsupported files and errors itself.
                    btn.Click += (s, e) => OpenPathAsync(captured);
                    _recentWrap.Children.Add(btn);
                    added++;
                }
            }
            _recentSection.Visibility = added > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_clearRecentButton != null)
                _clearRecentButton.Visibility = added > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Showing the loading panel also hides the error panel, so a retry after an error doesn't
        /// show both.
        /// </summary>
        private void ShowLoading(bool show, string text)
        {
            if (show)
            {
                _loadingText.Text = text;
                _loadingPanel.Visibility = Visibility.Visible;
                _errorPanel.Visibility = Visibility.Collapsed;
            }
            else _loadingPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowLoading(bool show) { ShowLoading(show, ""); }

        /// <summary>
        /// Clearing the displayed bitmap disables the image commands through UpdateCommandStates.
        /// Newlines are flattened so the status bar shows the message on one line.
        /// </summary>
        private void ShowError(string message)
        {
            ShowLoading(false);
            _welcomePanel.Visibility = Visibility.Collapsed;
            _errorText.Text = message;
            _errorPanel.Visibility = Visibility.Visible;
            _pdfBar.Visibility = Visibility.Collapsed;
            _mainImage.Source = null;
            _statusPath.Text = message.Replace("\n", " ");
            UpdateCommandStates();
        }

        /// <summary>
        /// Restarting the timer keeps the latest message visible for a full 2 seconds from its last
        /// call.
        /// </summary>
        private void ShowToast(string message)
        {
            _toastText.Text = message;
            _toast.Visibility = Visibility.Visible;
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        /// <summary>
        /// OnLoad reads the whole file during EndInit, so the file isn't kept open afterwards.
        /// Color profiles are ignored, and the frozen result can be shared.
        /// </summary>
        private static BitmapSource LoadBitmapFile(string file)
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(file, UriKind.Absolute);
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }

        /// <summary>
        /// Double-click toggles maximize. A single press drags the window, and exceptions from
        /// DragMove are swallowed.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (IsInteractive(e.OriginalSource)) return;
            if (e.ClickCount == 2)
            {
                ToggleMaximize();
                e.Handled = true;
                return;
            }
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                try { Window.DragMove(); } catch { }
            }
        }

        private void ToggleMaximize()
        {
            Window.WindowState = Window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        /// <summary>
        /// Swaps the maximize glyph and adds a 7-unit root margin only when maximized outside
        /// fullscreen.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (_maxButton == null) return;
            _maxButton.Content = Window.WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
            _root.Margin = !_isFullscreen && Window.WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
        }

        private void ToggleFullscreen()
        {
            if (_isFullscreen) ExitFullscreen();
            else EnterFullscreen();
        }

        /// <summary>
        /// Records state, normal bounds and Topmost before hiding all chrome panels. The window is
        /// set to Normal before it is sized to the monitor bounds, so those bounds apply to the
        /// visible window, and then it refits with the fullscreen zoom caps.
        /// </summary>
        private void EnterFullscreen()
        {
            if (_isFullscreen) return;
            _stateBeforeFullscreen = Window.WindowState;
            _boundsBeforeFullscreen = _stateBeforeFullscreen == WindowState.Maximized ?
                Window.RestoreBounds : new Rect(Window.Left, Window.Top, Window.ActualWidth, Window.ActualHeight);
            _topmostBeforeFullscreen = Window.Topmost;
            _isFullscreen = true;
            _titleBar.Visibility = Visibility.Collapsed;
            _statusBar.Visibility = Visibility.Collapsed;
            _sidebar.Visibility = Visibility.Collapsed;
            _infoPanel.Visibility = Visibility.Collapsed;
            _toolBar.Visibility = Visibility.Collapsed;
            _pdfBar.Visibility = Visibility.Collapsed;
            Window.WindowState = WindowState.Normal;
            Window.Topmost = true;
            var b = Native.MonitorBounds(Window);
            Window.Left = b.Left;
            Window.Top = b.Top;
            Window.Width = b.Width;
            Window.Height = b.Height;
            _root.Margin = new Thickness(0);
            _fitMode = true;
            ApplyFit(_fitWidth);
            ShowToast("全屏模式 · 按 Esc 退出");
        }

        /// <summary>
        /// Brings panels back according to their own visibility flags, restores the saved bounds in
        /// the Normal state, and only then re-applies the saved state, so a window that was
        /// maximized keeps its earlier normal bounds.
        /// </summary>
        private void ExitFullscreen()
        {
            if (!_isFullscreen) return;
            _isFullscreen = false;
            _titleBar.Visibility = Visibility.Visible;
            _statusBar.Visibility = Visibility.Visible;
            _sidebar.Visibility = _sidebarVisible ? Visibility.Visible : Visibility.Collapsed;
            _infoPanel.Visibility = _infoVisible ? Visibility.Visible : Visibility.Collapsed;
            _toolBar.Visibility = Visibility.Visible;
            _pdfBar.Visibility = _isPdf ? Visibility.Visible : Visibility.Collapsed;
            Window.Topmost = _topmostBeforeFullscreen;
            Window.WindowState = WindowState.Normal;
            Window.Left = _boundsBeforeFullscreen.Left;
            Window.Top = _boundsBeforeFullscreen.Top;
            Window.Width = _boundsBeforeFullscreen.Width;
            Window.Height = _boundsBeforeFullscreen.Height;
            Window.WindowState = _stateBeforeFullscreen;
            // Set explicitly because restoring a Normal state raises no StateChanged, so
            // Window_StateChanged wouldn't reset the margin in that case.
            _root.Margin = !_isFullscreen && Window.WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
            _fitMode = true;
            ApplyFit(_fitWidth);
        }

        private void ToggleSlideshow()
        {
            if (_slideshow) StopSlide();
            else StartSlide();
        }

        /// <summary>
        /// Needs at least two files. It enters fullscreen if not already there and advances every
        /// 3.4 seconds.
        /// </summary>
        private void StartSlide()
        {
            if (_files.Count < 2)
            {
                ShowToast("当前文件夹只有一张图片");
                return;
            }
            _slideshow = true;
            if (!_isFullscreen) EnterFullscreen();
            _slideTimer.Start();
            ShowToast("幻灯片播放中 · 每 3.4 秒切换 · 按 Esc 退出");
            _slideButton.ToolTip = "停止幻灯片  (F5)";
        }

        /// <summary>
        /// Leaves fullscreen as it is, so Esc first stops the slideshow and a second Esc exits
        /// fullscreen.
        /// </summary>
        private void StopSlide()
        {
            if (!_slideshow) return;
            _slideshow = false;
            _slideTimer.Stop();
            _slideButton.ToolTip = "幻灯片播放  (F5)";
            ShowToast("已停止幻灯片");
        }

        /// <summary>
        /// A tick arriving after the slideshow stopped only stops the timer. Otherwise it moves on
        /// through NextFile, which wraps and so loops without end.
        /// </summary>
        private void SlideTimer_Tick(object sender, EventArgs e)
        {
            if (!_slideshow)
            {
                _slideTimer.Stop();
                return;
            }
            NextFile();
        }

        /// <summary>
        /// Sets the panel's visibility directly, also while fullscreen. The remembered flag is what
        /// ExitFullscreen restores.
        /// </summary>
        private void ToggleInfo()
        {
            _infoVisible = !_infoVisible;
            _infoPanel.Visibility = _infoVisible ? Visibility.Visible : Visibility.Collapsed;
            _infoButton.Opacity = _infoVisible ? 1 : 0.5;
        }

        /// <summary>
        /// While a text box has focus, only Esc is handled here, so typing digits into the page box
        /// doesn't trigger shortcuts. Esc closes, in this order: page editing, slideshow,
        /// fullscreen, error panel.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool editing = Keyboard.FocusedElement is TextBox;
            if (editing && e.Key != Key.Escape) return;

            if (e.Key == Key.Escape)
            {
                if (_pageInput.IsKeyboardFocusWithin)
                {
                    UpdatePdfLabels();
                    Window.Focus();
                    e.Handled = true;
                    return;
                }
                if (_slideshow)
                {
                    StopSlide();
                    e.Handled = true;
                    return;
                }
                if (_isFullscreen)
                {
                    ExitFullscreen();
                    e.Handled = true;
                    return;
                }
                if (_errorPanel.Visibility == Visibility.Visible)
                {
                    _errorPanel.Visibility = Visibility.Collapsed;
                    ShowWelcome();
                    e.Handled = true;
                    return;
                }
                return;
            }

            // Ctrl combinations are handled first. Ctrl with a key not listed falls through to the
            // plain-key switch below.
            if (ctrl)
            {
                switch (e.Key)
                {
                    case Key.O:
                        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) OpenFolder();
                        else OpenFile();
                        e.Handled = true;
                        return;
                    case Key.C:
                        CopyImage();
                        e.Handled = true;
                        return;
                    case Key.S:
                        SaveAs();
                        e.Handled = true;
                        return;
                    case Key.P:
                        PrintImage();
                        e.Handled = true;
                        return;
                    case Key.R:
                        Rotate();
                        e.Handled = true;
                        return;
                }
            }

            switch (e.Key)
            {
                case Key.Left:
                    if (_isPdf && (Keyboard.Modifiers & ModifierKeys.Alt) != 0) ChangePdfPage(-1);
                    else PrevFile();
                    e.Handled = true;
                    break;
                case Key.Right:
                    if (_isPdf && (Keyboard.Modifiers & ModifierKeys.Alt) != 0) ChangePdfPage(1);
                    else NextFile();
                    e.Handled = true;
                    break;
                case Key.PageUp:
                    if (_isPdf)
                    {
                        ChangePdfPage(-1);
                        e.Handled = true;
                    }
                    break;
                case Key.PageDown:
                    if (_isPdf)
                    {
                        ChangePdfPage(1);
                        e.Handled = true;
                    }
                    break;
                // Space always advances to the next file, including while a PDF is shown.
                case Key.Space:
                    NextFile();
                    e.Handled = true;
                    break;
                case Key.Up:
                    if (_isPdf)
                    {
                        ChangePdfPage(-1);
                        e.Handled = true;
                    }
                    break;
                case Key.Down:
                    if (_isPdf)
                    {
                        ChangePdfPage(1);
                        e.Handled = true;
                    }
                    break;
                case Key.Add:
                case Key.OemPlus:
                    StepZoom(1.25);
                    e.Handled = true;
                    break;
                case Key.Subtract:
                case Key.OemMinus:
                    StepZoom(0.8);
                    e.Handled = true;
                    break;
                case Key.D0:
                case Key.NumPad0:
                    FitToWindow();
                    e.Handled = true;
                    break;
                case Key.D1:
                case Key.NumPad1:
                    SetZoom(1.0, null);
                    e.Handled = true;
                    break;
                case Key.R:
                    Rotate();
                    e.Handled = true;
                    break;
                case Key.H:
                    Flip();
                    e.Handled = true;
                    break;
                case Key.F5:
                    ToggleSlideshow();
                    e.Handled = true;
                    break;
                case Key.F11:
                    ToggleFullscreen();
                    e.Handled = true;
                    break;
                case Key.I:
                    ToggleInfo();
                    e.Handled = true;
                    break;
                case Key.Delete:
                    DeleteCurrent();
                    e.Handled = true;
                    break;
                case Key.F2:
                    RenameCurrent();
                    e.Handled = true;
                    break;
                case Key.F1:
                    ShowHelp();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Accepts only file drops, shown as a copy; anything else is refused.
        /// </summary>
        private void Window_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effects = DragDropEffects.Copy;
            else e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private void Window_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effects = DragDropEffects.Copy;
            else e.Effects = DragDropEffects.None;
            e.Handled = true;
            ShowToast("松开鼠标即可打开");
        }

        /// <summary>
        /// Only the first dropped item is used, as a folder or a single file.
        /// </summary>
        private async void Window_Drop(object sender, DragEventArgs e)
        {
            _toast.Visibility = Visibility.Collapsed;
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var data = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (data == null || data.Length == 0) return;
            if (Directory.Exists(data[0])) await LoadFolderAsync(data[0]);
            else await OpenPathAsync(data[0]);
        }

        /// <summary>
        /// Resets view state and invalidates older page renders, defaulting to a width-only fit. It
        /// replaces the document token and prepares the PDF at a width chosen from the viewport,
        /// then shows page 1 if this load is still current.
        /// </summary>
        private async Task LoadPdfAsync(string path, int version)
        {
            _isPdf = true;
            _loaded = null;
            _pdfPageBitmap = null;
            _pdfBitmapWidth = 0;
            _rotation = 0;
            _flipH = false;
            _pdfPage = 1;
            // A page still rendering for the previous PDF is now stale.
            _pdfRenderPageVersion++;
            _fitMode = true;
            _fitWidth = true;
            _imageTranslate.X = 0;
            _imageTranslate.Y = 0;
            _imageScale.ScaleX = 1;
            _imageScale.ScaleY = 1;
            _welcomePanel.Visibility = Visibility.Collapsed;
            _errorPanel.Visibility = Visibility.Collapsed;
            _mainImage.Source = null;
            ShowLoading(true, "正在解析 PDF…");
            UpdateWindowTitle();
            // Cancelling the old document token also cancels any page render still running for the
            // previous PDF.
            if (_pdfCts != null) _pdfCts.Cancel();
            _pdfCts = new CancellationTokenSource();
            var token = _pdfCts.Token;
            _pdfWidth = ChoosePdfWidth();
            try
            {
                PdfRunResult result = await PdfService.PrepareAsync(path, _pdfWidth, token);
                // A newer load started during preparation takes over; this one returns without
                // touching the display.
                if (version != _loadVersion) return;
                if (!result.Success)
                {
                    // When the service reports no error text, a generic damaged-or-encrypted
                    // message is shown.
                    ShowError("无法显示这个 PDF：\n" + (result.Error ?? "文件可能已损坏或被加密。"));
                    return;
                }
                _pdfMeta = new PdfMeta { PageCount = result.PageCount, PageWidth = result.PageWidth, PageHeight = result.PageHeight };
                // The prepared first page is read from the returned file, and its render width is
                // recorded so SetPdfPageAsync knows it already matches `_pdfWidth`.
                _pdfPageBitmap = LoadBitmapFile(result.PageFile);
                _pdfBitmapWidth = _pdfWidth;

                _mainImage.Source = _pdfPageBitmap;
                _pdfBar.Visibility = Visibility.Visible;
                _errorPanel.Visibility = Visibility.Collapsed;
                _pageTotal.Text = "/ " + result.PageCount;
                _pageInput.Text = "1";

                BuildPdfSidebar();
                // PDFs open fitted to width, which pins tall pages to the top offset in ApplyFit.
                ApplyFit(true);
                ShowLoading(false);
                UpdateInfoForPdf();
                UpdateCommandStates();
                UpdateWindowTitle();
                SettingsStore.AddRecent(path);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (version == _loadVersion) ShowError("无法显示这个 PDF：\n" + ex.Message);
                App.LogException(ex);
            }
        }

        /// <summary>
        /// Clamps the viewport width into 400–900, treating below 400 as 900, multiplies by 1.9,
        /// then limits to 1200–1900. Examples: 700 → 1330; 500 → 950 → 1200; 1400 → 900 → 1710; 0
        /// before layout → 1710.
        /// </summary>
        private int ChoosePdfWidth()
        {
            double availW = _viewport != null ? _viewport.ActualWidth : 900;
            if (availW < 400) availW = 900;
            if (availW > 900) availW = 900;
            int width = (int)Math.Round(availW * 1.9);
            if (width < 1200) width = 1200;
            if (width > 1900) width = 1900;
            return width;
        }

        /// <summary>
        /// Lists at most the first 300 pages, each carrying the document path and its page number,
        /// then selects the current page and starts thumbnail rendering.
        /// </summary>
        private void BuildPdfSidebar()
        {
            if (_pdfMeta == null) return;
            _thumbsMode = "pdf";
            var items = new List<ThumbItem>();
            int max = Math.Min(_pdfMeta.PageCount, 300);
            for (int i = 1; i <= max; i++)
            {
                items.Add(new ThumbItem
                {
                    Name = "第 " + i + " 页",
                    Detail = "PDF 页面",
                    Badge = "PDF",
                    IsPdfPage = true,
                    PageNumber = i,
                    FullPath = _currentPath,
                });
            }
            _thumbs = items;
            _suppressSelection = true;
            _thumbList.ItemsSource = items;
            _suppressSelection = false;
            _folderPath.Text = Path.GetFileName(_currentPath);
            _folderPath.ToolTip = _currentPath;
            _folderCount.Text = "共 " + _pdfMeta.PageCount + " 页";
            _folderHint.Text = "点击页面跳转";
            SelectCurrentThumb();
            LoadPdfThumbnailsAsync(items);
        }

        /// <summary>
        /// First loads any already-rendered 190-px page files on the UI thread. It then asks
        /// PdfService to render at most the first 80 pages, handling each one through a dispatcher
        /// callback. The path is captured so later changes to `_currentPath` don't redirect this
        /// batch.
        /// </summary>
        private async void LoadPdfThumbnailsAsync(List<ThumbItem> items)
        {
            if (_pdfThumbCts != null) _pdfThumbCts.Cancel();
            var cts = new CancellationTokenSource();
            _pdfThumbCts = cts;
            int width = 190;
            string path = _currentPath;
            for (int i = 0; i < items.Count; i++)
            {
                string f = PdfService.PageFile(path, items[i].PageNumber, width);
                if (File.Exists(f))
                {
                    try { items[i].Thumbnail = LoadBitmapFile(f); } catch { }
                }
            }
            Action<int, string> onPageDone = (page, file) =>
            {
                Window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Results from a cancelled batch, or arriving after the view left PDF mode,
                    // are dropped.
                    if (cts.IsCancellationRequested || !_isPdf) return;
                    var item = items.FirstOrDefault(t => t.PageNumber == page);
                    if (item != null)
                    {
                        try { item.Thumbnail = LoadBitmapFile(file); item.Detail = "已渲染"; }
                        catch { }
                    }
                }));
            };
            try
            {
                await PdfService.RenderThumbnailsAsync(path, Math.Min(items.Count, 80), width, onPageDone, cts.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { App.LogException(ex); }
        }

        /// <summary>
        /// Clamps the page to 1–PageCount. It skips work only when the same page is shown at the
        /// current width and no refit is asked for. Labels and sidebar update before rendering, so
        /// the new page number shows at once.
        /// </summary>
        private async Task SetPdfPageAsync(int page, bool fit)
        {
            if (!_isPdf || _pdfMeta == null) return;
            if (page < 1) page = 1;
            if (page > _pdfMeta.PageCount) page = _pdfMeta.PageCount;
            if (page == _pdfPage && _pdfPageBitmap != null && !fit && _pdfWidth == _pdfBitmapWidth)
            {
                UpdatePdfLabels();
                return;
            }
            var renderVersion = ++_pdfRenderPageVersion;
            _pdfPage = page;
            UpdatePdfLabels();
            SelectCurrentThumb();
            string file = PdfService.PageFile(_currentPath, page, _pdfWidth);
            // An existing page file for this width counts as cached and loads synchronously;
            // otherwise the loading panel shows while the renderer runs.
            bool cached = File.Exists(file);
            if (!cached) ShowLoading(true, "正在渲染第 " + page + " 页…");
            try
            {
                BitmapSource bmp;
                if (cached) bmp = LoadBitmapFile(file);
                else
                {
                    // Tied to the document's token, so opening another file cancels this render.
                    PdfRunResult res = await PdfService.RenderPageAsync(_currentPath, page, _pdfWidth, _pdfCts.Token);
                    // A newer page request or leaving PDF mode during the render makes this result
                    // stale, so it is dropped.
                    if (renderVersion != _pdfRenderPageVersion || !_isPdf) return;
                    if (!res.Success) throw new InvalidDataException(res.Error ?? "渲染失败");
                    bmp = LoadBitmapFile(res.PageFile);
                }
                if (renderVersion != _pdfRenderPageVersion || !_isPdf) return;
                _pdfPageBitmap = bmp;
                _pdfBitmapWidth = _pdfWidth;
                _mainImage.Source = bmp;
                UpdateImageSize();
                // An explicit fit always uses width fitting. Otherwise an active fit is kept in
                // its current mode, or the existing zoom is re-clamped to the new bitmap size.
                if (fit) ApplyFit(true);
                else if (_fitMode) ApplyFit(_fitWidth);
                else ClampTranslate();
                UpdateInfoForPdf();
                ShowLoading(false);
                UpdateCommandStates();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // A failed render only shows a toast; the previously shown page bitmap stays on
                // screen.
                ShowLoading(false);
                ShowToast("PDF 页面渲染失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Rewrites the page box from `_pdfPage`, which is also how invalid or abandoned input gets
        /// reverted.
        /// </summary>
        private void UpdatePdfLabels()
        {
            if (_pdfMeta == null) return;
            _pageInput.Text = _pdfPage.ToString();
            _pageTotal.Text = "/ " + _pdfMeta.PageCount;
            _statusIndex.Text = _pdfPage + " / " + _pdfMeta.PageCount;
            _statusDims.Text = "第 " + _pdfPage + " 页";
            _statusFormat.Text = "PDF";
            _statusMode.Text = _fitMode ? (_fitWidth ? "PDF 适宽" : "PDF 整页") : "自由缩放";
            _infoPages.Text = _pdfMeta.PageCount + " 页";
            _infoPageSize.Text = Math.Round(_pdfMeta.PageWidth) + " × " + Math.Round(_pdfMeta.PageHeight) + " px（页面）";
        }

        /// <summary>
        /// Builds the PDF facts from file data and page metadata. The FileInfo and timestamp reads
        /// can throw, and the callers' handlers deal with that.
        /// </summary>
        private void UpdateInfoForPdf()
        {
            if (_pdfMeta == null) return;
            var facts = new ImageFacts
            {
                Name = Path.GetFileName(_currentPath),
                Format = "PDF 文档",
                FileSize = ImageLoader.FormatSize(new FileInfo(_currentPath).Length),
                Modified = File.GetLastWriteTime(_currentPath).ToString("yyyy-MM-dd HH:mm"),
                Dimensions = "当前第 " + _pdfPage + " 页",
                Color = "矢量 / 位图混合",
                Folder = Path.GetDirectoryName(_currentPath),
                PageCount = _pdfMeta.PageCount + " 页",
                PageSize = Math.Round(_pdfMeta.PageWidth) + " × " + Math.Round(_pdfMeta.PageHeight) + " px（页面）",
                Dpi = "—",
            };
            SetInfo(facts);
            if (_pdfInfoSection != null) _pdfInfoSection.Visibility = Visibility.Visible;
            if (_photoInfoSection != null) _photoInfoSection.Visibility = Visibility.Collapsed;
            _statusPath.Text = _currentPath;
            _statusIndex.Text = _pdfPage + " / " + _pdfMeta.PageCount;
            _statusDims.Text = "第 " + _pdfPage + " 页";
            _statusFormat.Text = "PDF";
            _statusSize.Text = facts.FileSize;
            _statusMode.Text = _fitMode ? (_fitWidth ? "PDF 适宽" : "PDF 整页") : "自由缩放";
            UpdatePdfLabels();
        }

        /// <summary>
        /// Relies on SetPdfPageAsync's clamping. Going past the last page lands on the same page,
        /// and since a fit is requested it is shown and refitted again.
        /// </summary>
        private void ChangePdfPage(int delta)
        {
            if (!_isPdf) return;
            SetPdfPageAsync(_pdfPage + delta, true);
        }

        private void FitPdfWidth()
        {
            if (!_isPdf) return;
            _fitMode = true;
            _fitWidth = true;
            ApplyFit(true);
        }

        private void FitPdfPage()
        {
            if (!_isPdf) return;
            _fitMode = true;
            _fitWidth = false;
            ApplyFit(false);
        }

        /// <summary>
        /// Enter commits the typed page, or reverts text that isn't a number, and Esc reverts. Both
        /// move focus back to the window so the keyboard shortcuts work again.
        /// </summary>
        private void PageInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                int p;
                if (int.TryParse(_pageInput.Text, out p)) SetPdfPageAsync(p, true);
                else UpdatePdfLabels();
                Window.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                UpdatePdfLabels();
                Window.Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Target width is viewport width × zoom × 1.15, clamped to 1400–3200, and a re-render
        /// happens only above 1.3× the current width. Example: 1000 × 2 × 1.15 = 2300 against 1710
        /// × 1.3 ≈ 2223 → re-render at 2300. The render width only ever grows here.
        /// </summary>
        private void PdfQualityTimer_Tick(object sender, EventArgs e)
        {
            _pdfQualityTimer.Stop();
            if (!_isPdf || _pdfPageBitmap == null) return;
            int desired = (int)Math.Round(_viewport.ActualWidth * _zoom * 1.15);
            if (desired < 1400) desired = 1400;
            if (desired > 3200) desired = 3200;
            if (desired <= _pdfWidth * 1.3) return;
            _pdfWidth = desired;
            SetPdfPageAsync(_pdfPage, false);
        }

        /// <summary>
        /// Yes exports every page, No saves only the current page through SaveAs, and Cancel stops.
        /// Pages are rendered one after another at 2000 px and copied as stem-页001.png, overwriting
        /// existing files. The first failure stops the loop and leaves pages already written.
        /// </summary>
        private async void ExportPdfPages()
        {
            if (!_isPdf || _pdfMeta == null)
            {
                ShowToast("请先打开一个 PDF 文件");
                return;
            }
            var result = MessageBox.Show(Window,
                "要导出全部 " + _pdfMeta.PageCount + " 页 PNG 吗？\n\n选择“否”可以只把当前页另存为图片。",
                "导出 PDF 页",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);
            if (result == MessageBoxResult.Cancel) return;
            if (result == MessageBoxResult.No)
            {
                SaveAs();
                return;
            }
            string folder;
            using (var dialog = new WinForms.FolderBrowserDialog())
            {
                dialog.Description = "选择 PDF 页面图片的输出文件夹";
                if (dialog.ShowDialog() != WinForms.DialogResult.OK) return;
                folder = dialog.SelectedPath;
            }
            string stem = Path.GetFileNameWithoutExtension(_currentPath);
            ShowLoading(true, "正在导出 PDF 页面…");
            try
            {
                for (int page = 1; page <= _pdfMeta.PageCount; page++)
                {
                    _loadingText.Text = "正在导出第 " + page + " / " + _pdfMeta.PageCount + " 页…";
                    PdfRunResult pdfResult = await PdfService.RenderPageAsync(_currentPath, page, 2000, CancellationToken.None);
                    if (!pdfResult.Success || string.IsNullOrEmpty(pdfResult.PageFile))
                        throw new InvalidDataException(pdfResult.Error ?? "PDF 渲染失败。");
                    string output = Path.Combine(folder, stem + "-页" + page.ToString("000") + ".png");
                    File.Copy(pdfResult.PageFile, output, true);
                }
                ShowLoading(false);
                ShowToast("已导出 " + _pdfMeta.PageCount + " 页到：" + folder);
            }
            catch (Exception ex)
            {
                ShowLoading(false);
                MessageBox.Show(Window, "导出 PDF 页面失败：\n" + ex.Message, "导出 PDF 页", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The encoder follows the chosen extension, and unknown extensions get PNG. JPEG output is
        /// converted to 24-bit BGR first since JPEG stores no alpha, at quality 92. FileMode.Create
        /// overwrites an existing file.
        /// </summary>
        private void SaveAs()
        {
            BitmapSource bmp = GetExportBitmap();
            if (bmp == null) return;
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "转换 / 另存为",
                FileName = Path.GetFileNameWithoutExtension(_currentPath) + "_转换",
                Filter = "PNG 图片|*.png|JPEG 图片|*.jpg|BMP 图片|*.bmp|TIFF 图片|*.tif",
            };
            if (dialog.ShowDialog(Window) != true) return;
            try
            {
                string ext = Path.GetExtension(dialog.FileName).ToLowerInvariant();
                BitmapEncoder encoder;
                BitmapSource target = bmp;
                switch (ext)
                {
                    case ".jpg":
                    case ".jpeg":
                        target = new FormatConvertedBitmap(bmp, PixelFormats.Bgr24, null, 0);
                        encoder = new JpegBitmapEncoder { QualityLevel = 92 };
                        break;
                    case ".bmp":
                        encoder = new BmpBitmapEncoder();
                        break;
                    case ".tif":
                    case ".tiff":
                        encoder = new TiffBitmapEncoder();
                        break;
                    default:
                        encoder = new PngBitmapEncoder();
                        break;
                }
                encoder.Frames.Add(BitmapFrame.Create(target));
                using (var stream = new FileStream(dialog.FileName, FileMode.Create, FileAccess.Write))
                {
                    encoder.Save(stream);
                }
                ShowToast("已保存：" + Path.GetFileName(dialog.FileName));
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window, "保存失败：\n" + ex.Message, "丁丁看图", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Copies the displayed orientation of the current bitmap; failures such as a busy
        /// clipboard end in a toast instead of an exception.
        /// </summary>
        private void CopyImage()
        {
            BitmapSource bmp = GetExportBitmap();
            if (bmp == null) return;
            try
            {
                Clipboard.SetImage(bmp);
                ShowToast("图片已复制到剪贴板");
            }
            catch (Exception ex)
            {
                ShowToast("复制失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Scales to fit the printable area less a 36-unit margin on each side and centers the
        /// result; small images are scaled up too. Example: area 816×1056, bitmap 2000×1000 → scale
        /// 0.372 → 744×372 at top 342.
        /// </summary>
        private void PrintImage()
        {
            BitmapSource bmp = GetExportBitmap();
            if (bmp == null) return;
            try
            {
                var dialog = new PrintDialog();
                if (dialog.ShowDialog() != true) return;
                double areaW = dialog.PrintableAreaWidth;
                double areaH = dialog.PrintableAreaHeight;
                double margin = 36;
                double usableW = Math.Max(1, areaW - margin * 2);
                double usableH = Math.Max(1, areaH - margin * 2);
                double scaleFactor = Math.Min(usableW / bmp.PixelWidth, usableH / bmp.PixelHeight);
                double dw = bmp.PixelWidth * scaleFactor;
                double dh = bmp.PixelHeight * scaleFactor;
                var visual = new DrawingVisual();
                using (var dc = visual.RenderOpen())
                {
                    dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, areaW, areaH));
                    dc.DrawImage(bmp, new Rect(margin + (usableW - dw) / 2, margin + (usableH - dh) / 2, dw, dh));
                }
                dialog.PrintVisual(visual, "丁丁看图 - " + Path.GetFileName(_currentPath));
                ShowToast("已发送到打印机");
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window, "打印失败：\n" + ex.Message, "丁丁看图", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Writes a 24-bit BMP to one fixed file under the Wallpaper folder, overwriting it each
        /// time, and hands that file to Native.SetWallpaper, whose result picks the toast.
        /// </summary>
        private void SetWallpaper()
        {
            BitmapSource bmp = GetExportBitmap();
            if (bmp == null) return;
            try
            {
                var converted = new FormatConvertedBitmap(bmp, PixelFormats.Bgr24, null, 0);
                string folder = Path.Combine(PdfService.BaseDir, "Wallpaper");
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, "wallpaper.bmp");
                var encoder = new BmpBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(converted));
                using (var stream = new FileStream(file, FileMode.Create, FileAccess.Write))
                {
                    encoder.Save(stream);
                }
                if (Native.SetWallpaper(file)) ShowToast("已设为桌面壁纸");
                else ShowToast("设置壁纸失败");
            }
            catch (Exception ex)
            {
                ShowToast("设置壁纸失败：" + ex.Message);
            }
        }

        /// <summary>
        /// After confirmation, moves the file to the recycle bin, then removes it from the list and
        /// keeps the same index so the next file takes its place. Example: 5 files, deleting index
        /// 4 → index min(4, 3)=3. If the list is now empty, it returns to the welcome screen.
        /// </summary>
        private void DeleteCurrent()
        {
            if (string.IsNullOrEmpty(_currentPath) || !File.Exists(_currentPath)) return;
            string name = Path.GetFileName(_currentPath);
            var confirm = MessageBox.Show(Window, "确定要把“" + name + "”移到回收站吗？", "删除文件", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;
            try
            {
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(_currentPath, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                int oldIndex = _fileIndex;
                _files.Remove(_currentPath);
                if (_files.Count == 0)
                {
                    ShowWelcome();
                    return;
                }
                _fileIndex = Math.Min(oldIndex, _files.Count - 1);
                _currentPath = _files[_fileIndex];
                _thumbsMode = "";
                BuildFolderSidebar();
                // Not awaited, so the toast appears right away while the next file loads; load
                // errors are shown by LoadCurrentAsync.
                LoadCurrentAsync();
                ShowToast("已移到回收站");
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window, "删除失败：\n" + ex.Message, "丁丁看图", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Rejects empty, unchanged or invalid names and refuses to overwrite an existing file. A
        /// name without an extension gets the old one, e.g. "beach" for "a.jpg" becomes
        /// "beach.jpg", while a typed extension is kept as given.
        /// </summary>
        private void RenameCurrent()
        {
            if (string.IsNullOrEmpty(_currentPath)) return;
            string name = Path.GetFileName(_currentPath);
            string input = PromptWindow.Show(Window, "重命名文件", "请输入新的文件名（保留扩展名）：", name);
            if (string.IsNullOrWhiteSpace(input) || input == name) return;
            if (input.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                MessageBox.Show(Window, "文件名中包含无效字符。", "重命名", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrEmpty(Path.GetExtension(input))) input += Path.GetExtension(name);
            try
            {
                string dir = Path.GetDirectoryName(_currentPath);
                string target = Path.Combine(dir, input);
                if (File.Exists(target))
                {
                    MessageBox.Show(Window, "同名文件已经存在。", "重命名", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                File.Move(_currentPath, target);
                // The list entry is replaced in place, so the renamed file keeps its position
                // until the folder is next enumerated and sorted.
                _files[_fileIndex] = target;
                _currentPath = target;
                _thumbsMode = "";
                BuildFolderSidebar();
                LoadCurrentAsync();
                ShowToast("已重命名");
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window, "重命名失败：\n" + ex.Message, "丁丁看图", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void RevealInExplorer()
        {
            if (string.IsNullOrEmpty(_currentPath)) return;
            try
            {
                // Explorer's /select switch opens the containing folder with this file
                // highlighted; the path is quoted so spaces survive.
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + _currentPath + "\"");
            }
            catch (Exception ex)
            {
                ShowToast("无法打开资源管理器：" + ex.Message);
            }
        }

        /// <summary>
        /// Only opens the system default-apps settings after the user agrees; Associations does the
        /// opening.
        /// </summary>
        private void RegisterAsDefault()
        {
            try
            {
                var result = MessageBox.Show(Window,
                    "Windows 10/11 不允许程序静默修改默认应用。\n\n将为你打开“默认应用”设置：找到“丁丁看图”，点击“设置默认值”，\n即可把 JPG、PNG、TGA、PDF 等格式交给丁丁看图打开。\n\n现在打开设置吗？",
                    "设为默认看图程序", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (result == MessageBoxResult.Yes) Associations.OpenDefaultAppsSettings();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window, "无法打开默认应用设置：\n" + ex.Message, "丁丁看图", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Creates a desktop shortcut pointing at the running assembly's location through
        /// Installer, then shows that path.
        /// </summary>
        private void InstallToDesktop()
        {
            try
            {
                string exe = Assembly.GetExecutingAssembly().Location;
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string shortcut = Path.Combine(desktop, "丁丁看图.lnk");
                Installer.CreateShortcut(shortcut, exe);
                ShowToast("桌面图标已创建");
                MessageBox.Show(Window, "已在桌面创建“丁丁看图”图标。\n\n程序位置：\n" + exe, "丁丁看图", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window, "创建桌面图标失败：\n" + ex.Message, "丁丁看图", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ShowHelp()
        {
            string help = "常用快捷键\n\n" +
                "Ctrl+O          打开图片 / PDF\n" +
                "Ctrl+Shift+O    打开文件夹\n" +
                "← / →           上一张 / 下一张\n" +
                "PageUp/PageDown 上一页 / 下一页（PDF）\n" +
                "滚轮            以鼠标位置缩放\n" +
                "拖动            平移大图\n" +
                "0               适应窗口\n" +
                "1               100% 原始大小\n" +
                "+ / -           放大 / 缩小\n" +
                "R               顺时针旋转 90°\n" +
                "H               水平翻转\n" +
                "F5              幻灯片播放 / 停止\n" +
                "F11             全屏\n" +
                "I               显示 / 隐藏信息面板\n" +
                "Ctrl+C          复制图片\n" +
                "Ctrl+S          转换 / 另存为\n" +
                "Ctrl+P          打印\n" +
                "Delete          移到回收站\n" +
                "F2              重命名\n" +
                "Esc             退出全屏 / 停止幻灯片";
            MessageBox.Show(Window, help, "丁丁看图 - 使用说明", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// A second click while the menu is open closes it. Each opening builds a new popup with
        /// fresh items; StaysOpen false closes it on an outside click. The desktop-shortcut item
        /// appears only when AppInfo.IsStoreBuild is false.
        /// </summary>
        private void ShowMoreMenu()
        {
            if (_morePopup != null && _morePopup.IsOpen)
            {
                _morePopup.IsOpen = false;
                return;
            }
            var style = _root.Resources["MenuButton"] as Style;
            var panel = new StackPanel { Width = 232, Margin = new Thickness(3) };
            panel.Children.Add(MakeMenuItem("\uE8E5", "打开文件", () => OpenFile(), style));
            panel.Children.Add(MakeMenuItem("\uE8B7", "打开文件夹", () => OpenFolder(), style));
            panel.Children.Add(MenuSeparator());
            panel.Children.Add(MakeMenuItem("\uE74E", "转换 / 另存为", () => SaveAs(), style));
            panel.Children.Add(MakeMenuItem("\uE8B7", "批量转换图片…", () => BatchConvertWindow.Show(Window, _folder), style));
            panel.Children.Add(MakeMenuItem("\uE8A5", "导出 PDF 页为图片…", () => ExportPdfPages(), style));
            panel.Children.Add(MakeMenuItem("\uE91B", "设为桌面壁纸", () => SetWallpaper(), style));
            panel.Children.Add(MakeMenuItem("\uE749", "打印图片", () => PrintImage(), style));
            panel.Children.Add(MakeMenuItem("\uE8B7", "在资源管理器中显示", () => RevealInExplorer(), style));
            panel.Children.Add(MenuSeparator());
            panel.Children.Add(MakeMenuItem("\uE74D", "移到回收站", () => DeleteCurrent(), style));
            panel.Children.Add(MakeMenuItem("\uE8AC", "重命名", () => RenameCurrent(), style));
            panel.Children.Add(MenuSeparator());
            panel.Children.Add(MakeMenuItem("\uE7F4", "在系统设置中设为默认", () => RegisterAsDefault(), style));
            if (!AppInfo.IsStoreBuild)
                panel.Children.Add(MakeMenuItem("\uE8B7", "创建桌面图标", () => InstallToDesktop(), style));
            panel.Children.Add(MakeMenuItem("\uE897", "使用说明", () => ShowHelp(), style));
            panel.Children.Add(MakeMenuItem("\uE946", "关于丁丁看图", () => ShowAbout(), style));

            var popupHost = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(246, 22, 30, 42)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(42, 58, 78)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(4),
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 30, ShadowDepth = 6, Opacity = 0.5 },
            };
            popupHost.Child = panel;
            _morePopup = new Popup
            {
                PlacementTarget = _moreButton,
                Placement = PlacementMode.Bottom,
                HorizontalOffset = -176,
                VerticalOffset = 6,
                StaysOpen = false,
                AllowsTransparency = true,
                PopupAnimation = PopupAnimation.Fade,
                Child = popupHost,
                IsOpen = true,
            };
        }

        private FrameworkElement MenuSeparator()
        {
            return new Border
            {
                Height = 1,
                Background = new SolidColorBrush(Color.FromRgb(36, 48, 66)),
                Margin = new Thickness(9, 5, 9, 5),
            };
        }

        /// <summary>
        /// Builds a left-aligned glyph-and-label button. A click closes the popup before running
        /// the action, so a dialog the action opens isn't left under the menu.
        /// </summary>
        private FrameworkElement MakeMenuItem(string glyph, string text, Action action, Style style)
        {
            var button = new Button { Height = 34, Width = 232, HorizontalContentAlignment = HorizontalAlignment.Left, Cursor = Cursors.Hand };
            if (style != null) button.Style = style;
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 13,
                Width = 22,
                Opacity = 0.72,
                VerticalAlignment = VerticalAlignment.Center,
            });
            sp.Children.Add(new TextBlock
            {
                Text = text,
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            });
            button.Content = sp;
            button.Click += (s, e) =>
            {
                if (_morePopup != null) _morePopup.IsOpen = false;
                action();
            };
            return button;
        }

        /// <summary>
        /// Shows the fixed about text in a modal message box owned by the window.
        /// </summary>
        private void ShowAbout()
        {
            string message = "丁丁看图  1.0\n\n" +
                "一款轻快的 Windows 图片与 PDF 查看器。\n" +
                "支持 JPG / PNG / BMP / GIF / TIFF / ICO / TGA / WebP / PDF。\n\n" +
                "PDF 页面由 Windows 内置 PDF 引擎渲染。\n" +
                "图片解码使用 Windows Imaging Component 与自研 TGA 解码器。";
            MessageBox.Show(Window, message, "关于丁丁看图", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
