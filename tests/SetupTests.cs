using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FenbeTix.Tests
{
    /// <summary>
    /// Runs DingDingSetup.exe /silent the way a user does here: with Mono, stubs/powershell.exe
    /// and the PowerShell tool (.tools/pwsh) on PATH, and its own data and temp folders.
    /// </summary>
    public class SetupTests : TestFolder
    {
        private static readonly string TestDir = AppDomain.CurrentDomain.BaseDirectory;

        private int RunSetup(string path)
        {
            string temp = Path.Combine(Root, "tmp");
            Directory.CreateDirectory(temp);
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(TestDir, "DingDingSetup.exe") + "\" /silent") { UseShellExecute = false };
            psi.EnvironmentVariables["PATH"] = path;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = DataHome;
            psi.EnvironmentVariables["TMPDIR"] = temp;
            psi.EnvironmentVariables["HOME"] = Root;
            using (Process process = Process.Start(psi))
            {
                Assert.True(process.WaitForExit(180000), "setup did not finish");
                return process.ExitCode;
            }
        }

        private string Log { get { return File.ReadAllText(Path.Combine(Root, "tmp", "DingDingSetup.log")); } }

        [Fact]
        public void SilentSetupInstallsTheViewerAndTheGuide()
        {
            string repo = TestDir;
            while (!Directory.Exists(Path.Combine(repo, "stubs"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            string path = Path.Combine(repo, "stubs") + ":" + Path.Combine(repo, ".tools") + ":" + Environment.GetEnvironmentVariable("PATH");

            Assert.Equal(0, RunSetup(path));

            Assert.StartsWith("OK", Log);
            string installed = Path.Combine(DataHome, "FenbeTix", "丁丁看图.exe");
            Assert.Equal(File.ReadAllBytes(Path.Combine(TestDir, "FenbeTix.exe")), File.ReadAllBytes(installed));
            Assert.Contains("常用快捷键", File.ReadAllText(Path.Combine(DataHome, "FenbeTix", "使用说明.txt")));
        }

        [Fact]
        public void SilentSetupWithoutPowerShellFailsWithTheReason()
        {
            Assert.Equal(1, RunSetup("/usr/bin:/bin"));

            Assert.StartsWith("FAIL", Log);
            Assert.Contains("安装失败", Log);
            Assert.False(File.Exists(Path.Combine(DataHome, "FenbeTix", "丁丁看图.exe")));
        }
    }
}
