/*
 * Holds the constants that name the program and its data folder, and derives data paths from them.
 * DataDirectory falls back to the temp path when local application data is unavailable, while
 * LegacyDataDirectory returns null then. EnsureDataDirectory and GetWritableDataDirectory both try
 * the primary folder and then a same-named folder under temp; only the latter proves the folder is
 * writable.
 */
using System;
using System.IO;

namespace FenbeTix
{
    public static class AppInfo
    {
        // ---------------------------------------------------------
        // User-visible identity for 丁丁看图.
        // The legacy FenbeTix file & class names are retained internally.
        // ---------------------------------------------------------

        public const string DisplayName = "丁丁看图";
        public const string ProductName = DisplayName;
        public const string Company = "FenbeTix";
        public const string Version = "1.0.0.0";

        /// <summary>Directory under %LOCALAPPDATA% for application data.</summary>
        public const string DataFolderName = "DingDingView";

        public const string SupportEmail = "";

        public const string PrivacyUrl = "";

        public const string StoreIdentityName = DataFolderName;

        // ---------------------------------------------------------
        // Derived paths.
        // ---------------------------------------------------------

        public static bool IsStoreBuild { get { return false; } }

        public static string DataDirectory
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(appData)) appData = Path.GetTempPath();
                return Path.Combine(appData, DataFolderName);
            }
        }

        /// <summary>
        /// Unlike DataDirectory there is no temp fallback, so callers must handle null.
        /// </summary>
        public static string LegacyDataDirectory
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(appData)) return null;
                return Path.Combine(appData, Company);
            }
        }

        /// <summary>
        /// Only creates the folder without checking it can be written; if both attempts fail the
        /// error is swallowed and nothing signals it.
        /// </summary>
        public static void EnsureDataDirectory()
        {
            try { Directory.CreateDirectory(DataDirectory); }
            catch
            {
                // Some enterprise/sandbox profiles expose a non-writable LocalAppData.
                // Fall back to the user's temp directory.
                try { Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), DataFolderName)); } catch { }
            }
        }

        /// <summary>
        /// Returns the first candidate where the directory can be created and a probe file written
        /// and deleted; if both fail it returns the bare temp path untested.
        /// </summary>
        public static string GetWritableDataDirectory()
        {
            string[] candidates = { DataDirectory, Path.Combine(Path.GetTempPath(), DataFolderName) };
            foreach (string dir in candidates)
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    string probe = Path.Combine(dir, ".write-test");
                    // A real write and delete tests access, which creating an already existing
                    // directory would not.
                    File.WriteAllText(probe, "ok");
                    File.Delete(probe);
                    return dir;
                }
                catch { }
            }
            return Path.GetTempPath();
        }
    }
}
