/*
 * Builds a batch image-conversion window in code and runs the conversion on a worker thread. Build
 * puts the controls into the host window and wires its buttons to AddFiles, AddFolder,
 * BrowseOutput and Start. The pending files live in an observable collection bound to the list
 * box, so adding or removing items updates the display at once. Start reads every option on the UI
 * thread and snapshots the list, then a Task.Run loop loads, optionally shrinks and saves each
 * file through SaveBitmap, posting progress back through the window's dispatcher. The _running
 * flag and _cts are shared by the UI handlers and Start: during a run, closing, clearing and
 * dragging are ignored, and Cancel signals the token.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace FenbeTix
{
    /// <summary>
    /// Holds no controls until Build runs; Start and the click handlers read the control fields, so
    /// Build must be called once before the window is shown.
    /// </summary>
    internal class BatchDialog
    {
        /// <summary>
        /// Host window: Build replaces its Content, its Dispatcher receives progress updates, and
        /// it owns every message box.
        /// </summary>
        private readonly Window _window;
        /// <summary>
        /// Default output folder; when null or empty, Build falls back to the desktop directory.
        /// </summary>
        private readonly string _initialFolder;
        private ListBox _list;
        private TextBox _output;
        private ComboBox _format;
        private TextBox _maxSize;
        private CheckBox _overwrite;
        private ProgressBar _progress;
        private TextBlock _status;
        private Button _start;
        private Button _cancel;
        /// <summary>
        /// Created fresh for each run in Start and disposed and set to null in Start's finally
        /// block, which is why the Cancel handler checks for null.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// True only between Start's validation and its finally block; the close button, the clear
        /// button and window dragging check it.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Entries are unique by full path, compared case-insensitively in AddFile; Start copies
        /// the collection, so later edits do not change a run in progress.
        /// </summary>
        private readonly ObservableCollection<BatchItem> _items = new ObservableCollection<BatchItem>();

        public BatchDialog(Window window, string initialFolder)
        {
            _window = window;
            _initialFolder = initialFolder;
        }

        public void Build()
        {
            Border root = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(20, 27, 38)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(44, 60, 80)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(20),
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 34, ShadowDepth = 8, Opacity = 0.55 }
            };

            Grid layout = new Grid();
            // The star-sized middle row gives the body all the height the header and footer leave
            // over.
            layout.RowDefinitions.Add(Row(GridLength.Auto));
            layout.RowDefinitions.Add(Row(new GridLength(1, GridUnitType.Star)));
            layout.RowDefinitions.Add(Row(GridLength.Auto));

            Grid header = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel titles = new StackPanel();
            titles.Children.Add(Label("批量转换", 20, FontWeights.SemiBold, Color.FromRgb(239, 247, 255)));
            titles.Children.Add(Label("批量输出 PNG / JPEG / BMP / TIFF / TGA，可限制尺寸。", 11.5, FontWeights.Normal, Color.FromRgb(132, 151, 173)));
            header.Children.Add(titles);
            Button close = SmallButton("×", 34);
            // A close request during a run is ignored, so the run must finish or be cancelled
            // first.
            close.Click += (sender, args) => { if (!_running) _window.Close(); };
            Grid.SetColumn(close, 1);
            header.Children.Add(close);
            Grid.SetRow(header, 0);
            layout.Children.Add(header);

            Grid body = new Grid();
            body.RowDefinitions.Add(Row(new GridLength(1, GridUnitType.Star)));
            body.RowDefinitions.Add(Row(GridLength.Auto));
            body.RowDefinitions.Add(Row(GridLength.Auto));

            Border listShell = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(12, 18, 26)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(38, 52, 70)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8)
            };
            // DisplayMemberPath shows each BatchItem's precomputed Display string instead of its
            // ToString.
            _list = new ListBox
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = new SolidColorBrush(Color.FromRgb(221, 234, 248)),
                ItemsSource = _items,
                DisplayMemberPath = "Display",
                Height = 250
            };
            listShell.Child = _list;
            Grid.SetRow(listShell, 0);
            body.Children.Add(listShell);

            StackPanel listButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 12) };
            Button addFiles = SmallButton("添加图片", 92);
            addFiles.Click += (sender, args) => AddFiles();
            Button addFolder = SmallButton("添加文件夹", 92);
            addFolder.Margin = new Thickness(8, 0, 0, 0);
            addFolder.Click += (sender, args) => AddFolder();
            Button remove = SmallButton("移除选中", 92);
            remove.Margin = new Thickness(8, 0, 0, 0);
            // Acts only on the selected item; with nothing selected the cast gives null and
            // nothing happens.
            remove.Click += (sender, args) => { BatchItem item = _list.SelectedItem as BatchItem; if (item != null) _items.Remove(item); };
            Button clear = SmallButton("清空", 62);
            clear.Margin = new Thickness(8, 0, 0, 0);
            clear.Click += (sender, args) => { if (!_running) _items.Clear(); };
            listButtons.Children.Add(addFiles); listButtons.Children.Add(addFolder); listButtons.Children.Add(remove); listButtons.Children.Add(clear);
            Grid.SetRow(listButtons, 1);
            body.Children.Add(listButtons);

            Grid options = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            options.ColumnDefinitions.Add(new ColumnDefinition());
            // The fixed 190-unit column holds the size box; the output folder panel spans both
            // columns.
            options.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            options.RowDefinitions.Add(Row(GridLength.Auto));
            options.RowDefinitions.Add(Row(GridLength.Auto));

            StackPanel outputPanel = new StackPanel { Margin = new Thickness(0, 0, 12, 10) };
            outputPanel.Children.Add(Label("输出文件夹", 10.5, FontWeights.Normal, Color.FromRgb(124, 143, 166)));
            Grid outputLine = new Grid();
            outputLine.ColumnDefinitions.Add(new ColumnDefinition());
            outputLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Calls the static styling helper defined below, not the TextBox constructor.
            _output = TextBox("", 11.5);
            _output.Height = 32;
            _output.Text = string.IsNullOrEmpty(_initialFolder) ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) : _initialFolder;
            outputLine.Children.Add(_output);
            Button browse = SmallButton("浏览…", 68);
            browse.Margin = new Thickness(7, 0, 0, 0);
            browse.Click += (sender, args) => BrowseOutput();
            Grid.SetColumn(browse, 1);
            outputLine.Children.Add(browse);
            outputPanel.Children.Add(outputLine);
            Grid.SetRow(outputPanel, 0);
            Grid.SetColumnSpan(outputPanel, 2);
            options.Children.Add(outputPanel);

            StackPanel formatPanel = new StackPanel { Margin = new Thickness(0, 0, 12, 10) };
            formatPanel.Children.Add(Label("输出格式", 10.5, FontWeights.Normal, Color.FromRgb(124, 143, 166)));
            _format = new ComboBox
            {
                Height = 32,
                Background = new SolidColorBrush(Color.FromRgb(12, 18, 26)),
                Foreground = new SolidColorBrush(Color.FromRgb(221, 234, 248))
            };
            // Start passes the selected string to ExtensionFor and SaveBitmap, which match these
            // exact spellings.
            _format.Items.Add("PNG"); _format.Items.Add("JPEG"); _format.Items.Add("BMP"); _format.Items.Add("TIFF"); _format.Items.Add("TGA");
            _format.SelectedIndex = 0;
            formatPanel.Children.Add(_format);
            Grid.SetRow(formatPanel, 1);
            options.Children.Add(formatPanel);

            StackPanel sizePanel = new StackPanel();
            sizePanel.Children.Add(Label("最大边长（0 = 原尺寸）", 10.5, FontWeights.Normal, Color.FromRgb(124, 143, 166)));
            // The default "0" means keep the original size; Start treats anything it cannot parse
            // the same way.
            _maxSize = TextBox("0", 11.5);
            _maxSize.Height = 32;
            sizePanel.Children.Add(_maxSize);
            Grid.SetRow(sizePanel, 1);
            Grid.SetColumn(sizePanel, 1);
            options.Children.Add(sizePanel);
            Grid.SetRow(options, 2);
            body.Children.Add(options);
            Grid.SetRow(body, 1);
            layout.Children.Add(body);

            Grid footer = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            footer.ColumnDefinitions.Add(new ColumnDefinition());
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel leftFooter = new StackPanel();
            _overwrite = new CheckBox
            {
                Content = "覆盖同名文件",
                Foreground = new SolidColorBrush(Color.FromRgb(150, 170, 192)),
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                FontSize = 10.5,
                Margin = new Thickness(0, 0, 0, 8)
            };
            leftFooter.Children.Add(_overwrite);
            // The 0–100 range matches the percentage Start computes per completed file.
            _progress = new ProgressBar
            {
                Height = 6,
                Minimum = 0,
                Maximum = 100,
                Foreground = new SolidColorBrush(Color.FromRgb(59, 227, 194)),
                Background = new SolidColorBrush(Color.FromRgb(31, 43, 58))
            };
            leftFooter.Children.Add(_progress);
            _status = Label("请选择图片后开始。", 10.5, FontWeights.Normal, Color.FromRgb(110, 130, 152));
            _status.Margin = new Thickness(0, 6, 0, 0);
            leftFooter.Children.Add(_status);
            footer.Children.Add(leftFooter);

            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
            _cancel = SmallButton("取消", 70);
            // Stays disabled until Start begins a run and is disabled again in Start's finally
            // block.
            _cancel.IsEnabled = false;
            _cancel.Margin = new Thickness(0, 0, 8, 0);
            // Only signals the token; the worker checks it before each file, so the file being
            // converted still finishes.
            _cancel.Click += (sender, args) => { if (_cts != null) _cts.Cancel(); };
            _start = new Button
            {
                Content = "开始转换",
                Width = 100,
                Height = 34,
                Foreground = new SolidColorBrush(Color.FromRgb(6, 20, 17)),
                Background = new SolidColorBrush(Color.FromRgb(59, 227, 194)),
                BorderThickness = new Thickness(0),
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };
            _start.Click += (sender, args) => Start();
            actions.Children.Add(_cancel);
            actions.Children.Add(_start);
            Grid.SetColumn(actions, 1);
            footer.Children.Add(actions);
            Grid.SetRow(footer, 2);
            layout.Children.Add(footer);

            root.Child = layout;
            _window.Content = root;
            // Window.DragMove throws InvalidOperationException when the left button is no longer
            // down, so a failed drag is swallowed.
            root.MouseLeftButtonDown += (sender, args) => { if (!_running) { try { _window.DragMove(); } catch { } } };
        }

        /// <summary>
        /// Lets the user pick several files; each goes through AddFile, which normalises,
        /// deduplicates and rejects PDFs. A cancelled dialog adds nothing.
        /// </summary>
        private void AddFiles()
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "选择要转换的图片",
                Multiselect = true,
                Filter = "图片文件|*.jpg;*.jpeg;*.jpe;*.png;*.bmp;*.gif;*.tif;*.tiff;*.ico;*.tga;*.webp|所有文件|*.*"
            };
            // ShowDialog returns bool?, so comparing with true treats both false and null as a
            // cancel.
            if (dialog.ShowDialog(_window) != true) return;
            foreach (string path in dialog.FileNames) AddFile(path);
        }

        private void AddFolder()
        {
            using (Forms.FolderBrowserDialog dialog = new Forms.FolderBrowserDialog())
            {
                dialog.Description = "选择包含图片的文件夹";
                if (dialog.ShowDialog() != Forms.DialogResult.OK) return;
                // This overload lists only the top level of the folder, not subfolders; each file
                // is filtered by ImageLoader before AddFile checks it again.
                foreach (string path in Directory.EnumerateFiles(dialog.SelectedPath))
                    if (ImageLoader.IsSupported(path) && !ImageLoader.IsPdf(path)) AddFile(path);
            }
        }

        /// <summary>
        /// Appends one path unless it is missing, a PDF or already listed. GetFullPath makes
        /// relative and absolute spellings of the same file compare equal. Any exception from path
        /// handling leaves the list unchanged.
        /// </summary>
        private void AddFile(string path)
        {
            try
            {
                path = Path.GetFullPath(path);
                if (!File.Exists(path) || ImageLoader.IsPdf(path)) return;
                // A linear scan over the list, so each add costs time in proportion to the items
                // already listed.
                foreach (BatchItem item in _items) if (string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase)) return;
                _items.Add(new BatchItem
                {
                    Path = path,
                    Display = Path.GetFileName(path) + "    ·    " + Path.GetDirectoryName(path)
                });
            }
            catch { }
        }

        /// <summary>
        /// The output box changes only when the user confirms a folder.
        /// </summary>
        private void BrowseOutput()
        {
            using (Forms.FolderBrowserDialog dialog = new Forms.FolderBrowserDialog())
            {
                dialog.Description = "选择输出文件夹";
                if (dialog.ShowDialog() == Forms.DialogResult.OK) _output.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Async void because it runs as a click handler; any error after the await is caught
        /// below, so none escapes to the dispatcher.
        /// </summary>
        private async void Start()
        {
            if (_items.Count == 0)
            {
                MessageBox.Show(_window, "请先添加要转换的图片。", "批量转换", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string output = _output.Text.Trim();
            if (string.IsNullOrEmpty(output))
            {
                MessageBox.Show(_window, "请选择输出文件夹。", "批量转换", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Succeeds if the folder already exists; a failure returns before _running is set, so
            // the controls stay as they were.
            try { Directory.CreateDirectory(output); }
            catch (Exception exception) { MessageBox.Show(_window, "无法创建输出文件夹：\n" + exception.Message, "批量转换", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            int maxSize = 0;
            // A failed parse sets maxSize to 0; for example "abc" becomes 0 and "-5" parses to -5
            // and is clamped to 0 on the next line, both meaning original size.
            int.TryParse(_maxSize.Text.Trim(), out maxSize);
            if (maxSize < 0) maxSize = 0;
            // Options are read here on the UI thread because the worker delegate must not touch
            // controls.
            string format = _format.SelectedItem != null ? _format.SelectedItem.ToString() : "PNG";
            bool overwrite = _overwrite != null && _overwrite.IsChecked == true;
            _running = true;
            _start.IsEnabled = false; _cancel.IsEnabled = true; _progress.Value = 0; _status.Text = "正在转换…";
            _cts = new CancellationTokenSource();
            CancellationToken token = _cts.Token;
            // Snapshot copy: the worker iterates this list, not the observable collection the UI
            // can still change.
            List<BatchItem> files = new List<BatchItem>(_items);
            try
            {
                // If the token fires, ThrowIfCancellationRequested inside the task puts it in the
                // Canceled state and the await throws OperationCanceledException; files already
                // written stay on disk.
                List<string> failures = await Task.Run(delegate
                {
                    List<string> failed = new List<string>();
                    for (int index = 0; index < files.Count; index++)
                    {
                        token.ThrowIfCancellationRequested();
                        BatchItem item = files[index];
                        // The per-file try records a failure as the path plus the exception
                        // message and lets the loop go on to the next file.
                        try
                        {
                            LoadedImage loaded = ImageLoader.Load(item.Path, 0);
                            BitmapSource bitmap = loaded.Bitmap;
                            // Only shrinks: nothing happens when both sides are within the limit,
                            // so small images are never enlarged.
                            if (maxSize > 0 && (bitmap.PixelWidth > maxSize || bitmap.PixelHeight > maxSize))
                            {
                                // The smaller ratio keeps the aspect ratio; for 4000×3000 with
                                // maxSize 1000 the ratios are 0.25 and 0.333, so scale 0.25 gives
                                // 1000×750.
                                double scale = Math.Min(maxSize / (double)bitmap.PixelWidth, maxSize / (double)bitmap.PixelHeight);
                                bitmap = new TransformedBitmap(bitmap, new ScaleTransform(scale, scale));
                                // Freezing makes the transformed bitmap immutable, which WPF
                                // requires before a bitmap created on one thread can be used on
                                // another.
                                bitmap.Freeze();
                            }
                            string extension = ExtensionFor(format);
                            string baseName = Path.GetFileNameWithoutExtension(item.Path);
                            string target = Path.Combine(output, baseName + extension);
                            // Without overwrite, a taken name gets a numeric suffix: if photo.png
                            // and photo_1.png exist, the loop settles on photo_2.png.
                            if (!overwrite && File.Exists(target))
                            {
                                int suffix = 1;
                                do { target = Path.Combine(output, baseName + "_" + suffix + extension); suffix++; } while (File.Exists(target));
                            }
                            SaveBitmap(bitmap, target, format);
                        }
                        catch (Exception exception) { failed.Add(item.Path + "：" + exception.Message); }
                        // Declared inside the loop so each posted delegate captures its own count
                        // instead of a shared changing variable.
                        int completed = index + 1;
                        // BeginInvoke posts the update without blocking the worker. Normal
                        // priority, the same as the await continuation's, keeps every update
                        // ahead of the final status that the continuation sets.
                        _window.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            // For example, after 3 of 8 files the bar shows 3 × 100 / 8 = 37.5.
                            _progress.Value = completed * 100.0 / files.Count;
                            _status.Text = "已完成 " + completed + " / " + files.Count;
                        }), System.Windows.Threading.DispatcherPriority.Normal);
                    }
                    return failed;
                }, token);
                // The await resumes on the UI thread, so controls can be set here; the count
                // includes files that failed.
                _status.Text = "转换完成：" + files.Count + " 个文件";
                string summary = "转换完成。\n\n输出目录：" + output;
                // The message lists at most the first 8 failures, while the count shows all of
                // them.
                if (failures.Count > 0) summary += "\n\n有 " + failures.Count + " 个文件失败：\n" + string.Join("\n", failures.GetRange(0, Math.Min(8, failures.Count)).ToArray());
                MessageBox.Show(_window, summary, "批量转换", MessageBoxButton.OK, failures.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (OperationCanceledException) { _status.Text = "已取消"; }
            catch (Exception exception) { MessageBox.Show(_window, "批量转换失败：\n" + exception.Message, "批量转换", MessageBoxButton.OK, MessageBoxImage.Warning); }
            finally { _running = false; _start.IsEnabled = true; _cancel.IsEnabled = false; _cts.Dispose(); _cts = null; }
        }

        /// <summary>
        /// Any format not matched falls back to ".png", which agrees with SaveBitmap's default PNG
        /// encoder.
        /// </summary>
        private static string ExtensionFor(string format)
        {
            switch (format)
            {
                case "JPEG": return ".jpg";
                case "BMP": return ".bmp";
                case "TIFF": return ".tif";
                case "TGA": return ".tga";
                default: return ".png";
            }
        }

        /// <summary>
        /// Writes one frame to target, creating or truncating the file; TGA goes to TgaWriter and
        /// every other format uses a WPF encoder.
        /// </summary>
        private void SaveBitmap(BitmapSource bitmap, string target, string format)
        {
            if (string.Equals(format, "TGA", StringComparison.OrdinalIgnoreCase)) { TgaWriter.Save(bitmap, target); return; }
            BitmapEncoder encoder;
            BitmapSource source = bitmap;
            switch (format)
            {
                // The source is converted to Bgr24 first because JPEG stores no alpha; quality 92
                // is on the encoder's 1–100 scale.
                case "JPEG": source = new FormatConvertedBitmap(bitmap, PixelFormats.Bgr24, null, 0); encoder = new JpegBitmapEncoder { QualityLevel = 92 }; break;
                case "BMP": encoder = new BmpBitmapEncoder(); break;
                case "TIFF": encoder = new TiffBitmapEncoder(); break;
                default: encoder = new PngBitmapEncoder(); break;
            }
            encoder.Frames.Add(BitmapFrame.Create(source));
            // The using block closes the stream even when Save throws, and that exception then
            // reaches Start's per-file catch.
            using (FileStream stream = new FileStream(target, FileMode.Create, FileAccess.Write)) encoder.Save(stream);
        }

        private static RowDefinition Row(GridLength height) { return new RowDefinition { Height = height }; }
        /// <summary>
        /// Shared styling helper; each call makes new brushes and a new font family, so returned
        /// controls share no objects.
        /// </summary>
        internal static TextBlock Label(string text, double size, FontWeight weight, Color color)
        {
            return new TextBlock { Text = text, FontFamily = new FontFamily("Microsoft YaHei UI"), FontSize = size, FontWeight = weight, Foreground = new SolidColorBrush(color) };
        }
        /// <summary>
        /// Styled single-line text box with vertically centred content, used for the output folder
        /// and size fields.
        /// </summary>
        internal static TextBox TextBox(string text, double size)
        {
            return new TextBox
            {
                Text = text,
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                FontSize = size,
                Background = new SolidColorBrush(Color.FromRgb(12, 18, 26)),
                Foreground = new SolidColorBrush(Color.FromRgb(221, 234, 248)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(42, 58, 78)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 0, 8, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
        }
        /// <summary>
        /// Standard 32-unit-high button with the dialog's dark styling; callers set the width and
        /// add their own margins and click handlers.
        /// </summary>
        internal static Button SmallButton(string text, double width)
        {
            return new Button
            {
                Content = text,
                Width = width,
                Height = 32,
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromRgb(221, 234, 248)),
                Background = new SolidColorBrush(Color.FromRgb(24, 34, 47)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(42, 58, 78)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };
        }
    }
}
