using System.IO;
using Xunit;

namespace FenbeTix.Tests
{
    public class PdfCacheTests : TestFolder
    {
        [Fact]
        public void MetaIsReadBackAsWritten()
        {
            string pdf = WriteFile("doc.pdf", "%PDF-1.4");
            PdfService.WriteCachedMeta(pdf, 12, 793.70078, 1122.5);

            PdfMeta meta = PdfService.ReadCachedMeta(pdf);
            Assert.Equal(12, meta.PageCount);
            Assert.Equal(793.701, meta.PageWidth);
            Assert.Equal(1122.5, meta.PageHeight);
            Assert.Equal(Path.Combine(PdfService.FolderFor(pdf), "meta.txt"), meta.MetaPath);
        }

        [Fact]
        public void ZeroPagesOrABrokenMetaFileReadsAsNoCache()
        {
            string pdf = WriteFile("doc.pdf", "%PDF-1.4");
            Assert.Null(PdfService.ReadCachedMeta(pdf));

            PdfService.WriteCachedMeta(pdf, 0, 816, 1056);
            Assert.Null(PdfService.ReadCachedMeta(pdf));

            File.WriteAllText(Path.Combine(PdfService.FolderFor(pdf), "meta.txt"), "PAGES=x\nSIZE=1|2");
            Assert.Null(PdfService.ReadCachedMeta(pdf));
        }

        [Fact]
        public void ChangedFileGetsAnotherCacheFolder()
        {
            string pdf = WriteFile("doc.pdf", "%PDF-1.4");
            string folder = PdfService.FolderFor(pdf);
            Assert.Equal(folder, PdfService.FolderFor(pdf));
            Assert.StartsWith(PdfService.CacheDir, folder);
            PdfService.WriteCachedMeta(pdf, 3, 816, 1056);

            File.WriteAllText(pdf, "%PDF-1.4 changed");
            Assert.NotEqual(folder, PdfService.FolderFor(pdf));
            Assert.Null(PdfService.ReadCachedMeta(pdf));
            Assert.Equal(Path.Combine(PdfService.FolderFor(pdf), "p2@190.png"), PdfService.PageFile(pdf, 2, 190));
        }

        [Fact]
        public void EachPdfKeepsItsOwnFolderWhenTheCacheCannotBeCreated()
        {
            // A file where the cache folder should be sends FolderFor to its temp fallback.
            File.WriteAllText(Path.Combine(PdfService.BaseDir, "Cache"), "");
            string first = WriteFile("first.pdf", "%PDF-1.4"), second = WriteFile("second.pdf", "%PDF-1.4 other");
            try
            {
                PdfService.WriteCachedMeta(first, 4, 816, 1056);
                Assert.NotEqual(PdfService.FolderFor(first), PdfService.FolderFor(second));
                Assert.Null(PdfService.ReadCachedMeta(second));
                Assert.Equal(4, PdfService.ReadCachedMeta(first).PageCount);
            }
            finally
            {
                Directory.Delete(PdfService.FolderFor(first), true);
                Directory.Delete(PdfService.FolderFor(second), true);
            }
        }
    }
}
