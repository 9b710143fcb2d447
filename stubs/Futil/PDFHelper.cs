// Stand-in for the maker's Futil library (not published): HTML to a PDF download through PDFsharp, with a CJK font from Debian.
using System;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Futil
{
    public static class PDFHelper
    {
        private static readonly object FontLock = new object();

        /// <summary>Sends a PDF of the HTML's text, laid out in lines and pages, as an attachment of the current response.</summary>
        public static void HtmlToPDF(string html)
        {
            byte[] data = ToPdf(html);
            HttpHelper.WriteAttachment("导出_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".pdf", "application/pdf", data);
        }

        internal static byte[] ToPdf(string html)
        {
            lock (FontLock)
            {
                if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new CjkFontResolver();
            }
            const double margin = 50, fontSize = 11;
            var font = new XFont(CjkFontResolver.FaceName, fontSize);
            double lineHeight = fontSize * 1.6;
            using (var document = new PdfDocument())
            {
                PdfPage page = null;
                XGraphics gfx = null;
                double y = 0, width = 0;
                foreach (string paragraph in BaseHelper.HtmlToLines(html))
                {
                    string rest = paragraph;
                    do
                    {
                        if (page == null || y + lineHeight > page.Height.Point - margin)
                        {
                            if (gfx != null) gfx.Dispose();
                            page = document.AddPage();
                            gfx = XGraphics.FromPdfPage(page);
                            y = margin;
                            width = page.Width.Point - 2 * margin;
                        }
                        int n = FitLength(gfx, font, rest, width);
                        if (n > 0) gfx.DrawString(rest.Substring(0, n), font, XBrushes.Black, new XPoint(margin, y + fontSize));
                        rest = rest.Substring(n).TrimStart();
                        y += lineHeight;
                    } while (rest.Length > 0);
                }
                if (page == null) document.AddPage();
                if (gfx != null) gfx.Dispose();
                using (var ms = new MemoryStream())
                {
                    document.Save(ms, false);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>How many characters of text fit in width; breaks after a space when a line has one.</summary>
        private static int FitLength(XGraphics gfx, XFont font, string text, double width)
        {
            if (gfx.MeasureString(text, font).Width <= width) return text.Length;
            int lo = 1, hi = text.Length;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (gfx.MeasureString(text.Substring(0, mid), font).Width <= width) lo = mid; else hi = mid - 1;
            }
            if (lo > 1 && char.IsHighSurrogate(text[lo - 1])) lo--;
            int space = text.LastIndexOf(' ', lo - 1, lo);
            return space > lo / 2 ? space + 1 : lo;
        }

        /// <summary>Every family resolves to the first CJK font file found among Debian's font packages.</summary>
        private class CjkFontResolver : IFontResolver
        {
            internal const string FaceName = "CJK";
            private static readonly string[] Candidates =
            {
                "/usr/share/fonts/truetype/wqy/wqy-microhei.ttc",
                "/usr/share/fonts/truetype/wqy/wqy-zenhei.ttc",
                "/usr/share/fonts/truetype/droid/DroidSansFallbackFull.ttf",
                "/usr/share/fonts/truetype/arphic/uming.ttc",
                "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"
            };
            private byte[] bytes;

            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
            {
                return new FontResolverInfo(FaceName);
            }

            public byte[] GetFont(string faceName)
            {
                if (bytes == null)
                {
                    string path = Array.Find(Candidates, File.Exists);
                    if (path == null) throw new FileNotFoundException("No CJK font found (install fonts-wqy-microhei).");
                    bytes = FirstFace(File.ReadAllBytes(path));
                }
                return bytes;
            }

            /// <summary>PDFsharp reads no TrueType collection (.ttc): copy its first font into a standalone font file.</summary>
            private static byte[] FirstFace(byte[] ttc)
            {
                if (ttc.Length < 16 || ttc[0] != 't' || ttc[1] != 't' || ttc[2] != 'c' || ttc[3] != 'f') return ttc;
                int start = (int)U32(ttc, 12);
                int tables = (ttc[start + 4] << 8) | ttc[start + 5];
                int dirLength = 12 + 16 * tables, size = dirLength;
                for (int i = 0; i < tables; i++) size += ((int)U32(ttc, start + 12 + 16 * i + 12) + 3) & ~3;
                var font = new byte[size];
                Array.Copy(ttc, start, font, 0, dirLength);
                int pos = dirLength;
                for (int i = 0; i < tables; i++)
                {
                    int record = 12 + 16 * i;
                    int offset = (int)U32(ttc, start + record + 8), length = (int)U32(ttc, start + record + 12);
                    Array.Copy(ttc, offset, font, pos, length);
                    font[record + 8] = (byte)(pos >> 24); font[record + 9] = (byte)(pos >> 16);
                    font[record + 10] = (byte)(pos >> 8); font[record + 11] = (byte)pos;
                    pos += (length + 3) & ~3;
                }
                return font;
            }

            private static uint U32(byte[] b, int i)
            {
                return (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);
            }
        }
    }
}
