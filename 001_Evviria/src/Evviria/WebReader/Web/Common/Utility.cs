using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Web.UI;
using Evviria.WebReader.Common;

namespace Evviria.WebReader.Web.Common
{
    /// <summary>
    /// Helpers of the reader pages and handlers.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Draws the text watermark over a page image and returns it as PNG. The text is centred,
        /// turned by the rotation (degrees, counter-clockwise), drawn in the ARGB colour with its
        /// alpha scaled by the opacity; with a scaling above 0 the text spans that part of the
        /// image width, otherwise the font size (pixels) is used. Without content the image is
        /// returned as it is.
        /// </summary>
        public static byte[] AddWatermark(byte[] imgData, WatermarkInfo wmkInfo)
        {
            if (string.IsNullOrEmpty(wmkInfo.m_szWaterMarkContent))
            {
                return imgData;
            }

            using (MemoryStream input = new MemoryStream(imgData))
            using (Image source = Image.FromStream(input))
            using (Bitmap page = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(page))
                using (Font font = new Font(wmkInfo.m_szWaterMarkFontName ?? FontFamily.GenericSansSerif.Name,
                    Math.Max(1, wmkInfo.m_nWaterMarkFontSize), GraphicsUnit.Pixel))
                {
                    g.DrawImage(source, 0, 0, source.Width, source.Height);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.TextRenderingHint = TextRenderingHint.AntiAlias;

                    SizeF textSize = g.MeasureString(wmkInfo.m_szWaterMarkContent, font);
                    float scale = 1.0f;
                    if (wmkInfo.m_fWatermarkScale > 0 && textSize.Width > 0)
                    {
                        scale = page.Width * wmkInfo.m_fWatermarkScale / textSize.Width;
                    }

                    Color color = Color.FromArgb(unchecked((int)wmkInfo.m_nWaterMarkColor));
                    float opacity = wmkInfo.m_fWatermarkOpcity > 0 && wmkInfo.m_fWatermarkOpcity < 1 ? wmkInfo.m_fWatermarkOpcity : 1.0f;
                    using (Brush brush = new SolidBrush(Color.FromArgb((int)(color.A * opacity), color)))
                    {
                        g.TranslateTransform(page.Width / 2.0f, page.Height / 2.0f);
                        g.RotateTransform(-wmkInfo.m_nWaterMarkRotation);
                        g.ScaleTransform(scale, scale);
                        g.DrawString(wmkInfo.m_szWaterMarkContent, font, brush, -textSize.Width / 2, -textSize.Height / 2);
                    }
                }

                using (MemoryStream output = new MemoryStream())
                {
                    page.Save(output, ImageFormat.Png);
                    return output.ToArray();
                }
            }
        }

        /// <summary>
        /// Sends the script to the client so it runs once the page's form has loaded.
        /// </summary>
        public static void WriteJsToClient(Page page, string script)
        {
            page.ClientScript.RegisterStartupScript(page.GetType(), "EvviriaReaderSettings", script, true);
        }
    }
}
