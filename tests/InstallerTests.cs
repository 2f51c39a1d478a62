using System.IO;
using Xunit;

namespace FenbeTix.Tests
{
    public class InstallerTests : TestFolder
    {
        [Fact]
        public void InstallCopiesTheProgramIntoTheTargetFolder()
        {
            string source = WriteFile("app.exe", "new build");
            Directory.CreateDirectory(Installer.TargetDirectory);
            File.WriteAllText(Installer.TargetExe, "old build");

            string log = Installer.Install(source, false);

            Assert.Equal("new build", File.ReadAllText(Installer.TargetExe));
            Assert.Contains("✓ 已安装到：" + Installer.TargetExe, log);
        }

        [Fact]
        public void InstallFromTheInstallFolderKeepsTheFile()
        {
            Directory.CreateDirectory(Installer.TargetDirectory);
            File.WriteAllText(Installer.TargetExe, "installed");

            string log = Installer.Install(Installer.TargetExe, false);

            Assert.Contains("✓ 程序已在安装目录中。", log);
            Assert.Equal("installed", File.ReadAllText(Installer.TargetExe));
        }

        [Fact]
        public void FailedCopyIsLoggedAndInstallGoesOn()
        {
            string log = Installer.Install(Path.Combine(Root, "missing.exe"), false);

            Assert.Contains("! 复制程序失败", log);
            Assert.False(File.Exists(Installer.TargetExe));
            Assert.Contains("现在可以直接双击图片或 PDF", log);
        }
    }
}
