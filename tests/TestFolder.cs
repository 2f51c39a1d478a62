using System;
using System.IO;
using Xunit;

// The tests point LocalApplicationData (XDG_DATA_HOME under Mono) at their own folder, which is
// process-wide, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenbeTix.Tests
{
    /// <summary>
    /// A fresh folder per test, with LocalApplicationData and the desktop (where the installer
    /// puts its shortcut) pointed into it.
    /// </summary>
    public abstract class TestFolder : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "FenbeTixTests_" + Guid.NewGuid().ToString("N"));
        protected readonly string DataHome;

        protected TestFolder()
        {
            DataHome = Path.Combine(Root, "data");
            Directory.CreateDirectory(DataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(Root, "Desktop"));
        }

        protected string WriteFile(string name, string text)
        {
            string path = Path.Combine(Root, name);
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
