using System.IO;
using System.Linq;
using Xunit;

namespace FenbeTix.Tests
{
    public class SettingsTests : TestFolder
    {
        [Fact]
        public void AddRecentChangesTheLoadedSettingsNewestFirstWithoutDuplicates()
        {
            // As the window does: Load once, then AddRecent, then read its own object again.
            AppSettings settings = SettingsStore.Load();
            SettingsStore.AddRecent(@"C:\pics\a.png");
            SettingsStore.AddRecent(@"C:\pics\b.png");
            SettingsStore.AddRecent(@"C:\PICS\A.PNG");

            Assert.Equal(new[] { @"C:\PICS\A.PNG", @"C:\pics\b.png" }, settings.RecentFiles);
            Assert.Equal(settings.RecentFiles, SettingsStore.Load().RecentFiles);
        }

        [Fact]
        public void RecentListIsCappedAndClearRecentEmptiesIt()
        {
            AppSettings settings = SettingsStore.Load();
            for (int i = 0; i < 30; i++) SettingsStore.AddRecent("file" + i + ".png");
            Assert.Equal(20, settings.RecentFiles.Count);
            Assert.Equal("file29.png", settings.RecentFiles[0]);
            Assert.Equal("file10.png", settings.RecentFiles.Last());

            SettingsStore.ClearRecent();
            Assert.Empty(settings.RecentFiles);
            Assert.Empty(SettingsStore.Load().RecentFiles);
        }

        [Fact]
        public void PlacementAndLastFolderSurviveSaveAndLoad()
        {
            AppSettings settings = SettingsStore.Load();
            settings.Window.Left = -12.5;
            settings.Window.Top = 40;
            settings.Window.Width = 1280;
            settings.Window.Height = 760;
            settings.Window.Maximized = true;
            settings.LastFolder = @"D:\照片";
            SettingsStore.Save(settings);

            AppSettings loaded = SettingsStore.Load();
            Assert.NotSame(settings, loaded);
            Assert.Equal(-12.5, loaded.Window.Left);
            Assert.Equal(40, loaded.Window.Top);
            Assert.Equal(1280, loaded.Window.Width);
            Assert.Equal(760, loaded.Window.Height);
            Assert.True(loaded.Window.Maximized);
            Assert.Equal(@"D:\照片", loaded.LastFolder);
        }

        [Fact]
        public void LoadReadsTheLegacyFolderOnlyWhenTheDataFolderHasNoFile()
        {
            AppSettings legacy = SettingsStore.Load();
            legacy.LastFolder = "legacy";
            SettingsStore.Save(legacy);
            Directory.Move(AppInfo.DataDirectory, AppInfo.LegacyDataDirectory);
            Assert.Equal("legacy", SettingsStore.Load().LastFolder);

            AppSettings current = SettingsStore.Load();
            current.LastFolder = "current";
            SettingsStore.Save(current);
            Assert.Equal("current", SettingsStore.Load().LastFolder);
        }

        [Fact]
        public void AddRecentKeepsGoingWhenTheSettingsCannotBeWritten()
        {
            // A file where the data folder should be: nothing can be saved there.
            File.WriteAllText(AppInfo.DataDirectory, "");
            AppSettings settings = SettingsStore.Load();

            SettingsStore.AddRecent("a.png");
            Assert.Equal(new[] { "a.png" }, settings.RecentFiles);
        }

        [Fact]
        public void UnreadableFileGivesDefaults()
        {
            Directory.CreateDirectory(AppInfo.DataDirectory);
            File.WriteAllText(Path.Combine(AppInfo.DataDirectory, "settings.xml"), "<AppSettings><Window>");

            AppSettings settings = SettingsStore.Load();
            Assert.NotNull(settings.Window);
            Assert.Empty(settings.RecentFiles);
            Assert.Null(settings.LastFolder);
        }
    }
}
