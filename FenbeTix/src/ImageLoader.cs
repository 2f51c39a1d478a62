/*
 * Turns image files into frozen WPF bitmaps with display-ready descriptions, and writes bitmaps
 * back out as TGA. Load sends TGA files to the hand-written DecodeTga and everything else through
 * the WPF BitmapDecoder, turning the first frame upright from its EXIF orientation. For
 * multi-frame GIFs it also collects each frame and its delay. BuildFacts then reads the
 * LoadedImage and its EXIF metadata to fill an ImageFacts of text fields. TgaWriter is independent
 * of the loader and saves any BitmapSource as uncompressed 32-bit TGA.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Path = System.IO.Path;

namespace FenbeTix
{
    // ---- Image loading (incl. TGA & animated GIF) ---------------------------

    public static class ImageLoader
    {
        /// <summary>
        /// Public list of extensions the viewer accepts; the same entries seed the case-insensitive
        /// Supported set, so adding one here makes IsSupported accept it.
        /// </summary>
        public static readonly string[] Extensions =
            { ".jpg", ".jpeg", ".jpe", ".png", ".bmp", ".gif", ".tif", ".tiff", ".ico", ".tga", ".webp", ".pdf" };

        /// <summary>
        /// Ordinal ignore-case comparison lets ".JPG" and ".jpg" match alike; Path.GetExtension
        /// keeps the leading dot, which is why the entries include it.
        /// </summary>
        private static readonly HashSet<string> Supported =
            new HashSet<string>(Extensions, StringComparer.OrdinalIgnoreCase);

        public static bool IsSupported(string path)
        {
            // A path with no extension yields an empty string, which is not in the set, so it is
            // reported unsupported.
            return Supported.Contains(Path.GetExtension(path));
        }

        public static bool IsPdf(string path)
        {
            return string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// decodePixelWidth of 0 or less keeps full resolution; a positive value only ever shrinks
        /// the shown bitmap through Scale.
        /// </summary>
        public static LoadedImage Load(string path, int decodePixelWidth = 0)
        {
            // Lower-casing here lets the ".tga" and ".gif" checks and the FormatName switch match
            // upper-case extensions.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".tga")
            {
                // The TGA branch has no metadata, so Metadata stays null and BuildFacts skips all
                // EXIF fields for it.
                var tga = DecodeTga(path);
                if (decodePixelWidth > 0) tga = Scale(tga, decodePixelWidth);
                return new LoadedImage
                {
                    Bitmap = tga, Format = "TGA", ColorInfo = TgaColorInfo(path),
                    PixelWidth = tga.PixelWidth.ToString(), PixelHeight = tga.PixelHeight.ToString()
                };
            }
            // FileShare.ReadWrite lets the file open while another process has it open for
            // writing; BitmapCacheOption.OnLoad decodes the pixels up front, so the frames stay
            // usable after the stream is disposed.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // PreservePixelFormat keeps the file's own pixel format, which ColorName then
                // reports.
                var decoder = BitmapDecoder.Create(stream,
                    BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                if (decoder.Frames.Count == 0)
                    throw new InvalidDataException("文件中没有可显示的图像帧。");

                var frame = decoder.Frames[0];
                var meta = frame.Metadata as BitmapMetadata;
                // A file with no orientation tag gives 1 and is left as is; with 6 the frame is
                // rotated 90 degrees, so a 4000 × 3000 photo is reported as 3000 wide and 4000
                // high.
                var orientation = GetOrientation(meta);
                var first = ApplyOrientation(frame, orientation);

                var img = new LoadedImage
                {
                    Bitmap = first, Format = FormatName(ext, frame), ColorInfo = ColorName(frame),
                    Metadata = meta,
                    PixelWidth = first.PixelWidth.ToString(), PixelHeight = first.PixelHeight.ToString(),
                };

                // Only a GIF with two or more frames gets Frames and FrameDelaysMs; a single-frame
                // GIF leaves both unset.
                if (ext == ".gif" && decoder.Frames.Count > 1)
                {
                    img.Frames = new List<BitmapSource>();
                    img.FrameDelaysMs = new List<int>();
                    for (int i = 0; i < decoder.Frames.Count; i++)
                    {
                        // Frames are added as decoded, with no orientation applied, and each delay
                        // is stored at the same index as its frame.
                        img.Frames.Add(decoder.Frames[i]);
                        var fm = decoder.Frames[i].Metadata as BitmapMetadata;
                        img.FrameDelaysMs.Add(FrameDelay(fm));
                    }
                    // Slot 0 is swapped for the oriented first frame so the animation starts with
                    // the same image as Bitmap.
                    img.Frames[0] = first;
                }

                // Only Bitmap is scaled; the Frames list and the PixelWidth/PixelHeight strings
                // keep the full oriented size.
                if (decodePixelWidth > 0) img.Bitmap = Scale(img.Bitmap, decodePixelWidth);
                return img;
            }
        }

        // Thumbnail scaled down to the given width.
        public static BitmapSource LoadThumbnail(string path, int width)
        {
            // Thumbnails use only the first frame, oriented before scaling so the requested width
            // applies to the image as displayed.
            if (string.Equals(Path.GetExtension(path), ".tga", StringComparison.OrdinalIgnoreCase))
                return Scale(DecodeTga(path), width);
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var decoder = BitmapDecoder.Create(stream,
                    BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                var frame = decoder.Frames[0];
                var meta = frame.Metadata as BitmapMetadata;
                var img = ApplyOrientation(frame, GetOrientation(meta));
                return Scale(img, width);
            }
        }

        /// <summary>
        /// Scales by one factor on both axes, keeping the aspect ratio: 4000 × 3000 at width 800
        /// gives s = 0.2 and 800 × 600; null input, a width of 0 or less, or an image already that
        /// narrow or narrower comes back unchanged.
        /// </summary>
        public static BitmapSource Scale(BitmapSource src, int width)
        {
            if (src == null || width <= 0 || src.PixelWidth <= width) return src;
            double s = (double)width / src.PixelWidth;
            var scaled = new TransformedBitmap(src, new ScaleTransform(s, s));
            // Freezing makes the bitmap read-only so it can be passed between threads.
            scaled.Freeze();
            return scaled;
        }

        // ---- EXIF / orientation -------------------------------------------

        private static BitmapSource ApplyOrientation(BitmapSource src, int orientation)
        {
            // Values 2 to 8 are the EXIF orientation codes; 1 means upright and anything else is
            // treated as upright too.
            if (orientation <= 1 || orientation > 8) return src;
            var tg = new TransformGroup();
            switch (orientation)
            {
                case 2: tg.Children.Add(new ScaleTransform(-1, 1)); break;
                case 3: tg.Children.Add(new RotateTransform(180)); break;
                case 4: tg.Children.Add(new ScaleTransform(1, -1)); break;
                // Code 5 mirrors horizontally and then rotates 270 degrees; TransformGroup applies
                // its children in the order added.
                case 5: tg.Children.Add(new ScaleTransform(-1, 1));
                        tg.Children.Add(new RotateTransform(270)); break;
                case 6: tg.Children.Add(new RotateTransform(90)); break;
                // Code 7 mirrors and then rotates 90 degrees, the counterpart of code 5.
                case 7: tg.Children.Add(new ScaleTransform(-1, 1));
                        tg.Children.Add(new RotateTransform(90)); break;
                case 8: tg.Children.Add(new RotateTransform(270)); break;
                default: return src;
            }
            var b = new TransformedBitmap(src, tg);
            b.Freeze();
            return b;
        }

        private static int GetOrientation(BitmapMetadata meta)
        {
            if (meta == null) return 1;
            // Tag 274 is EXIF Orientation; JPEG keeps it under the app1 segment and TIFF directly
            // under ifd, hence two query paths.
            object o = Query(meta, "/app1/ifd/{ushort=274}");
            if (o == null) o = Query(meta, "/ifd/{ushort=274}");
            // A string that does not parse, or a value of any other type, falls through to 1.
            try
            {
                if (o is ushort) return (ushort)o;
                if (o is int) return (int)o;
                if (o is string) return int.Parse((string)o, CultureInfo.InvariantCulture);
            }
            catch { }
            return 1;
        }

        private static int FrameDelay(BitmapMetadata meta)
        {
            if (meta != null)
            {
                // The GIF graphic-control delay is in hundredths of a second: 5 becomes 50 ms,
                // while 0 or 1 gives under 20 ms and is raised to 100 ms; a missing delay also
                // gives 100 ms.
                var d = Query(meta, "/grctlext/Delay");
                if (d is ushort)
                {
                    int ms = (ushort)d * 10;
                    if (ms < 20) ms = 100;
                    return ms;
                }
            }
            return 100;
        }

        // ---- Metadata strings ---------------------------------------------

        private static string FormatName(string ext, BitmapFrame frame)
        {
            // ext arrives lower-cased from Load; an extension not listed falls through to the
            // frame's pixel-format text.
            switch (ext)
            {
                case ".jpg": case ".jpeg": case ".jpe": return "JPEG";
                case ".png": return "PNG";
                case ".bmp": return "BMP";
                case ".gif": return "GIF";
                case ".tif": case ".tiff": return "TIFF";
                case ".ico": return "ICO";
                case ".webp": return "WebP";
            }
            if (frame == null) return ext.TrimStart('.').ToUpperInvariant();
            return frame.Format.ToString();
        }

        private static string ColorName(BitmapFrame frame)
        {
            if (frame == null) return "—";
            var f = frame.Format;
            // Premultiplied Pbgra32 is labelled the same as straight Bgra32; pixel formats not
            // listed fall back to their own ToString text.
            if (f == PixelFormats.Bgra32 || f == PixelFormats.Pbgra32) return "32 位 ARGB";
            if (f == PixelFormats.Bgr32) return "32 位 RGB";
            if (f == PixelFormats.Bgr24) return "24 位 RGB";
            if (f == PixelFormats.Gray8) return "8 位灰度";
            if (f == PixelFormats.Gray16) return "16 位灰度";
            if (f == PixelFormats.Indexed8 || f == PixelFormats.Indexed4 ||
                f == PixelFormats.Indexed2 || f == PixelFormats.Indexed1)
                return "索引色";
            return f.ToString();
        }

        /// <summary>
        /// Reads only the 18-byte header: byte 2 is the image type, where 3 and 11 are raw and RLE
        /// greyscale, and byte 16 is bits per pixel. Load calls it after DecodeTga has checked the
        /// header length; any exception gives "—".
        /// </summary>
        private static string TgaColorInfo(string path)
        {
            try
            {
                var head = new byte[18];
                using (var fs = File.OpenRead(path)) fs.Read(head, 0, 18);
                int bpp = head[16];
                if (head[2] == 3 || head[2] == 11) return bpp + " 位灰度";
                if (bpp == 32) return "32 位 RGBA";
                if (bpp == 24) return "24 位 RGB";
                return bpp + " 位";
            }
            catch { return "—"; }
        }

        /// <summary>
        /// Every field is filled inside one try block, so an exception stops filling and leaves the
        /// rest at ImageFacts' own defaults. Dimensions and DPI come from img.Bitmap, which
        /// reflects any scaling Load applied.
        /// </summary>
        public static ImageFacts BuildFacts(string path, LoadedImage img)
        {
            var f = new ImageFacts();
            try
            {
                f.Name = Path.GetFileName(path);
                f.Format = img.Format + (img.IsAnimated ? " · 动图" : "");
                var fi = new FileInfo(path);
                f.FileSize = FormatSize(fi.Length);
                f.Modified = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm");
                f.Folder = fi.DirectoryName;
                f.Dimensions = img.Bitmap.PixelWidth + " × " + img.Bitmap.PixelHeight + " px";
                f.Color = img.ColorInfo;
                f.Dpi = ((int)Math.Round(img.Bitmap.DpiX)) + " dpi";

                var m = img.Metadata;
                if (m != null)
                {
                    // EXIF tags 271 and 272 are camera make and model; 36867 (DateTimeOriginal) is
                    // preferred for the taken time, with 306 (DateTime) as fallback.
                    string make = Str(m, "/app1/ifd/{ushort=271}");
                    string model = Str(m, "/app1/ifd/{ushort=272}");
                    // Trim removes the joining space when make or model is missing; if both are
                    // missing the field shows "—".
                    f.Camera = (make + " " + model).Trim();
                    if (string.IsNullOrEmpty(f.Camera)) f.Camera = "—";
                    f.Taken = Str(m, "/app1/ifd/exif/{ushort=36867}");
                    if (string.IsNullOrEmpty(f.Taken)) f.Taken = Str(m, "/app1/ifd/{ushort=306}");
                    if (string.IsNullOrEmpty(f.Taken)) f.Taken = "—";

                    // Tags 33434, 33437, 34855 and 37386 are exposure time, f-number, ISO and
                    // focal length; each part that is missing is simply left out.
                    string et = Rational(m, "/app1/ifd/exif/{ushort=33434}");
                    string fn = Rational(m, "/app1/ifd/exif/{ushort=33437}");
                    string iso = Value(m, "/app1/ifd/exif/{ushort=34855}");
                    var exposure = new List<string>();
                    if (!string.IsNullOrEmpty(et)) exposure.Add("快门 " + et);
                    if (!string.IsNullOrEmpty(fn)) exposure.Add("光圈 f/" + fn);
                    if (!string.IsNullOrEmpty(iso)) exposure.Add("ISO " + iso);
                    // Parts are joined with two spaces, e.g. "快门 1/250  光圈 f/2.8  ISO 100"; with
                    // none present the field shows "—".
                    f.Exposure = exposure.Count > 0 ? string.Join("  ", exposure.ToArray()) : "—";

                    string focal = Rational(m, "/app1/ifd/exif/{ushort=37386}");
                    f.Focal = string.IsNullOrEmpty(focal) ? "—" : focal + " mm";
                }
            }
            catch { }
            return f;
        }

        /// <summary>
        /// Units step by 1024: 1536 bytes gives "1.5 KB" and 5,242,880 gives "5.00 MB"; invariant
        /// culture keeps the decimal point a dot.
        /// </summary>
        public static string FormatSize(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
            if (bytes < 1024L * 1024 * 1024) return (bytes / 1048576.0).ToString("0.00", CultureInfo.InvariantCulture) + " MB";
            return (bytes / 1073741824.0).ToString("0.00", CultureInfo.InvariantCulture) + " GB";
        }

        private static object Query(BitmapMetadata meta, string path)
        {
            // GetQuery can throw on a path the format does not support; swallowing that lets every
            // caller treat it as a missing tag.
            try { return meta.GetQuery(path); } catch { return null; }
        }

        private static string Str(BitmapMetadata meta, string path)
        {
            var o = Query(meta, path);
            if (o == null) return "";
            var s = o as string;
            // EXIF ASCII values can carry trailing NULs or padding spaces, which are trimmed;
            // values that are not strings use ToString.
            return s == null ? o.ToString() : s.Trim('\0', ' ');
        }

        private static string Value(BitmapMetadata meta, string path)
        {
            var o = Query(meta, path);
            if (o == null) return "";
            if (o is ushort) return ((ushort)o).ToString(CultureInfo.InvariantCulture);
            if (o is uint) return ((uint)o).ToString(CultureInfo.InvariantCulture);
            return o.ToString();
        }

        private static string Rational(BitmapMetadata meta, string path)
        {
            var o = Query(meta, path);
            if (o == null) return "";
            if (o is ulong)
            {
                ulong u = (ulong)o;
                // An EXIF rational comes back packed into a ulong, with the numerator in the low
                // 32 bits and the denominator in the high 32. A zero denominator yields an empty
                // string, so that field is left out.
                uint num = (uint)(u & 0xFFFFFFFF), den = (uint)(u >> 32);
                if (den == 0) return "";
                double v = (double)num / den;
                // Values between 0 and 1 are shown as a reciprocal: 1/250 gives v = 0.004 and
                // "1/250". Otherwise one decimal is kept, so 28/10 gives "2.8" and 50/1 gives
                // "50".
                if (v > 0 && v < 1) return "1/" + Math.Round(1.0 / v).ToString(CultureInfo.InvariantCulture);
                return v.ToString("0.#", CultureInfo.InvariantCulture);
            }
            if (o is string) return (string)o;
            return o.ToString();
        }

        // ---- TGA decoder (type 1/2/3 + RLE, incl. 16/32-bit) ---------------

        public static BitmapSource DecodeTga(string path)
        {
            byte[] d = File.ReadAllBytes(path);
            if (d.Length < 18) throw new InvalidDataException("TGA 文件头部不完整。");

            // The 18-byte header stores 16-bit fields little-endian, low byte first; bytes 8 to 11
            // are not read.
            int idLen = d[0];
            int cmapType = d[1];
            int imageType = d[2];
            int cmapFirst = d[3] | (d[4] << 8);
            int cmapLen = d[5] | (d[6] << 8);
            int cmapEntryBits = d[7];
            int width = d[12] | (d[13] << 8);
            int height = d[14] | (d[15] << 8);
            int bpp = d[16];
            int descriptor = d[17];

            if (width <= 0 || height <= 0) throw new InvalidDataException("TGA 尺寸无效。");
            // Capping at 200 million pixels keeps total * 4, at most 800 million, inside int range
            // for the output array and its offsets.
            if ((long)width * height > 200000000L) throw new InvalidDataException("TGA 图片过大。");

            // Types 1, 2 and 3 are colour-mapped, true-colour and greyscale; 9, 10 and 11 are
            // their RLE forms, and every other type is rejected.
            bool rle = imageType == 9 || imageType == 10 || imageType == 11;
            bool colorMapped = imageType == 1 || imageType == 9;
            bool grayscale = imageType == 3 || imageType == 11;
            bool trueColor = imageType == 2 || imageType == 10;
            if (!colorMapped && !grayscale && !trueColor)
                throw new InvalidDataException("不支持的 TGA 图像类型：" + imageType);

            // p is the read cursor, starting after the header and the optional image ID; the
            // palette block and the nextPixel closure both advance this one variable.
            int p = 18 + idLen;
            // colour map -> BGRA palette
            byte[] palette = null;
            // A colour map present on an image that is not colour-mapped is still parsed, which
            // also moves p past it to the pixel data. An entry shorter than three bytes uses its
            // first byte for blue, green and red.
            if (cmapType == 1 && cmapLen > 0)
            {
                int entryBytes = (cmapEntryBits + 7) / 8;
                palette = new byte[cmapLen * 4];
                for (int i = 0; i < cmapLen; i++)
                {
                    int o = p + i * entryBytes;
                    if (o + entryBytes > d.Length) throw new InvalidDataException("TGA 调色板数据不完整。");
                    byte b = d[o], g = entryBytes >= 3 ? d[o + 1] : b, r = entryBytes >= 3 ? d[o + 2] : b;
                    byte a = entryBytes >= 4 ? d[o + 3] : (byte)255;
                    palette[i * 4] = b; palette[i * 4 + 1] = g; palette[i * 4 + 2] = r; palette[i * 4 + 3] = a;
                }
                p += cmapLen * entryBytes;
            }

            // Bit depth rounds up to whole bytes: 15 → 2, 24 → 3, 32 → 4; a depth of 0 is
            // rejected.
            int pixelBytes = (bpp + 7) / 8;
            if (pixelBytes <= 0) throw new InvalidDataException("TGA 像素深度无效。");
            int total = width * height;
            byte[] px = new byte[total * 4];
            // Descriptor bit 0x20 marks rows stored top-down; without it rows are bottom-up and
            // write flips them, so with height 100 the first stored row lands at row 99.
            bool topOrigin = (descriptor & 0x20) != 0;

            // Each call copies one stored pixel and advances p, throwing if the file ends partway
            // through it.
            Func<byte[]> nextPixel = () =>
            {
                if (p + pixelBytes > d.Length) throw new InvalidDataException("TGA 像素数据不完整。");
                var v = new byte[pixelBytes];
                Array.Copy(d, p, v, 0, pixelBytes);
                p += pixelBytes;
                return v;
            };

            Action<int, byte[]> write = (index, pix) =>
            {
                int col = index % width;
                int row = index / width;
                int dy = topOrigin ? row : height - 1 - row;
                int o = (dy * width + col) * 4;
                if (colorMapped)
                {
                    // The stored index is one or two bytes, minus the first map index: with
                    // cmapFirst 16, a stored 20 selects palette entry 4. A missing palette or
                    // out-of-range index throws.
                    int ci = pixelBytes == 1 ? pix[0] : (pix[0] | (pix[1] << 8));
                    ci -= cmapFirst;
                    if (palette == null || ci < 0 || ci * 4 + 3 >= palette.Length)
                        throw new InvalidDataException("TGA 调色板索引越界。");
                    px[o] = palette[ci * 4]; px[o + 1] = palette[ci * 4 + 1];
                    px[o + 2] = palette[ci * 4 + 2]; px[o + 3] = palette[ci * 4 + 3];
                }
                else if (grayscale)
                {
                    // Two-byte greyscale is read as grey plus alpha; one byte is opaque grey.
                    byte v = pix[0]; byte a = pixelBytes >= 2 ? pix[1] : (byte)255;
                    px[o] = v; px[o + 1] = v; px[o + 2] = v; px[o + 3] = a;
                }
                else if (bpp == 15 || bpp == 16)
                {
                    // 5-5-5 packing with the top bit ignored; each 5-bit channel is spread to
                    // 0–255, so 31 gives 255 and 16 gives 131, and alpha is always opaque.
                    int w = pix[0] | (pix[1] << 8);
                    byte r = (byte)(((w >> 10) & 0x1F) * 255 / 31);
                    byte g = (byte)(((w >> 5) & 0x1F) * 255 / 31);
                    byte b = (byte)((w & 0x1F) * 255 / 31);
                    px[o] = b; px[o + 1] = g; px[o + 2] = r; px[o + 3] = 255;
                }
                else
                {
                    // True-colour TGA stores bytes as B, G, R and optional A, the same order as
                    // Bgra32, so they are copied straight across.
                    px[o] = pix[0]; px[o + 1] = pix[1]; px[o + 2] = pix[2];
                    px[o + 3] = pixelBytes >= 4 ? pix[3] : (byte)255;
                }
            };

            int filled = 0;
            while (filled < total)
            {
                // Each RLE packet starts with a header byte: the high bit marks a run of one
                // repeated pixel, and the low seven bits hold the count minus one, so 0x83 repeats
                // one pixel 4 times and 0x02 reads 3 raw pixels.
                if (rle)
                {
                    if (p >= d.Length) throw new InvalidDataException("TGA RLE 数据不完整。");
                    int h = d[p++];
                    int count = (h & 0x7F) + 1;
                    // A packet that would run past the last pixel is cut short, so px is never
                    // written out of range; a clipped raw packet reads only the pixels it keeps.
                    if (filled + count > total) count = total - filled;
                    if ((h & 0x80) != 0)
                    {
                        var pix = nextPixel();
                        for (int i = 0; i < count; i++) write(filled++, pix);
                    }
                    else
                    {
                        for (int i = 0; i < count; i++) write(filled++, nextPixel());
                    }
                }
                else
                {
                    write(filled++, nextPixel());
                }
            }
            // Stride is width × 4 bytes, one Bgra32 row with no padding, tagged at 96 DPI.
            var bmp = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, px, width * 4);
            bmp.Freeze();
            return bmp;
        }
    }

    // ---- TGA encoder (uncompressed 32-bit BGRA, top-left origin) -----------

    public static class TgaWriter
    {
        public static void Save(BitmapSource bitmap, string path)
        {
            int width = bitmap.PixelWidth, height = bitmap.PixelHeight;
            // The header stores each side in 16 bits.
            if (width > 65535 || height > 65535) throw new InvalidDataException("TGA 尺寸不能超过 65535 像素。");
            // Other pixel formats are converted to Bgra32 so the copied bytes already match TGA's
            // B, G, R, A order.
            BitmapSource source = bitmap.Format == PixelFormats.Bgra32 ? bitmap : new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
            var px = new byte[(long)width * height * 4];
            source.CopyPixels(px, width * 4, 0);
            var head = new byte[18];
            head[2] = 2; // uncompressed true colour
            // Width and height are written low byte first, the reverse of how DecodeTga reads
            // them.
            head[12] = (byte)width; head[13] = (byte)(width >> 8);
            head[14] = (byte)height; head[15] = (byte)(height >> 8);
            head[16] = 32;
            // 8 alpha bits, plus 0x20 so rows run from the top, in the same order as px.
            head[17] = 0x28;
            // FileMode.Create replaces an existing file; the header is written first, then the
            // pixel rows, and nothing follows them.
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                fs.Write(head, 0, head.Length);
                fs.Write(px, 0, px.Length);
            }
        }
    }
}
