// Stand-in for the maker's Futil library (not published): thumbnails through System.Drawing (libgdiplus on Mono).
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace Futil
{
    public static class ImageHelper
    {
        /// <summary>Saves srcPath resized proportionally to width at destPath; null on success, else the error text.</summary>
        public static string CreateThumbnailImage(string srcPath, string destPath, int width)
        {
            try
            {
                using (Image src = Image.FromFile(srcPath))
                {
                    int height = Math.Max(1, (int)Math.Round((double)src.Height * width / src.Width));
                    using (var thumb = new Bitmap(width, height))
                    {
                        using (Graphics g = Graphics.FromImage(thumb))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.SmoothingMode = SmoothingMode.HighQuality;
                            g.DrawImage(src, 0, 0, width, height);
                        }
                        thumb.Save(destPath, FormatOf(destPath));
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        private static ImageFormat FormatOf(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".png": return ImageFormat.Png;
                case ".gif": return ImageFormat.Gif;
                case ".bmp": return ImageFormat.Bmp;
                default: return ImageFormat.Jpeg;
            }
        }
    }
}
