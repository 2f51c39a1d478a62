/*
 * Opens the batch-conversion dialog as a fixed-size, borderless, transparent modal window centered
 * on its owner, with BatchDialog supplying the content. BatchItem pairs a path with the text shown
 * for it.
 */
using System.Windows;
using System.Windows.Media;

namespace FenbeTix
{
    public class BatchItem
    {
        public string Path { get; set; }
        public string Display { get; set; }
    }

    public static class BatchConvertWindow
    {
        public static void Show(Window owner, string initialFolder)
        {
            Window dialog = new Window();
            dialog.Title = "批量转换";
            dialog.Width = 780;
            dialog.Height = 660;
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.WindowStyle = WindowStyle.None;
            dialog.AllowsTransparency = true;
            dialog.Background = Brushes.Transparent;
            dialog.ResizeMode = ResizeMode.NoResize;
            dialog.ShowInTaskbar = false;
            // Content must be built before ShowDialog, which blocks until the dialog closes.
            new BatchDialog(dialog, initialFolder).Build();
            dialog.ShowDialog();
        }
    }
}
