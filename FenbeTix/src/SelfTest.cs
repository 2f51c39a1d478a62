using System;
using System.IO;
using System.Threading;

namespace FenbeTix
{
    /// <summary>
    /// --selftest [file]: opens the file the way the viewer does, without a window, and prints
    /// what it found. Exit code 0 when it opened, 1 when opening failed, 2 when no file was given.
    /// </summary>
    public static class SelfTest
    {
        public static int Run(string path)
        {
            if (path == null || !File.Exists(path))
            {
                Console.WriteLine("用法：FenbeTix.exe --selftest 文件");
                return 2;
            }
            try
            {
                Console.WriteLine("文件：" + Path.GetFileName(path));
                if (ImageLoader.IsPdf(path))
                {
                    // The same first render width as the viewer's PDF view.
                    PdfRunResult result = PdfService.PrepareAsync(path, 1800, CancellationToken.None).GetAwaiter().GetResult();
                    if (!result.Success) throw new InvalidDataException(result.Error ?? "PDF 渲染失败。");
                    Console.WriteLine("格式：PDF");
                    Console.WriteLine("页数：" + result.PageCount);
                    Console.WriteLine("页面：" + Math.Round(result.PageWidth) + " × " + Math.Round(result.PageHeight));
                    Console.WriteLine("渲染：" + result.PageFile);
                }
                else
                {
                    ImageFacts facts = ImageLoader.BuildFacts(path, ImageLoader.Load(path, 0));
                    Console.WriteLine("格式：" + facts.Format);
                    Console.WriteLine("尺寸：" + facts.Dimensions);
                    Console.WriteLine("大小：" + facts.FileSize);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("打开失败：" + ex.Message);
                App.LogException(ex);
                return 1;
            }
        }
    }
}
