/*
 * Turns a DrawingVisual into a bitmap, optionally saved as PNG. DrawingVisualToBitmap picks a
 * resolution from the content size, cuts the content into 10000-unit tiles, renders each tile
 * through CropDrawVisual, draws the tiles into a fresh visual and renders that once into the
 * returned bitmap. SaveDrawingVisualPNG encodes that bitmap to a file. CropDrawVisual works by
 * setting Clip on the visual it is given, so during tiling the source visual's clip changes with
 * each tile.
 */
using Infrastucture;
using System;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WPFMindControls.PrintScreenshot
{
    public class DrawingVisualUtils
    {
        /// <summary>
        /// Resolution at which one device-independent unit is one pixel; any dpi divided by this
        /// gives the pixel-per-unit scale.
        /// </summary>
        public const double dpiConst = 96.0;


        /// <summary>
        /// Returns null for a null visual or when any step throws (the exception is logged),
        /// otherwise a bitmap sized as the content size times the chosen scale, rounded.
        /// </summary>
        public static RenderTargetBitmap DrawingVisualToBitmap(DrawingVisual drawingVisual)
        {
            if (drawingVisual == null)
                return null;

            //计算分辨率
            double dpi = 192; //默认给192dpi，图片质量比较高
            double bigSizeThreshould = 5000;
            var contentSize = drawingVisual.ContentBounds.Size;
            // Content over 5000 units on either side drops from 192 to 96 dpi, so scale goes from
            // 2 to 1: a 6000x300 visual yields 6000x300 pixels instead of 12000x600.
            if (contentSize.Width > bigSizeThreshould || contentSize.Height > bigSizeThreshould)
            {//大尺寸的考虑内存问题，也给96dpi
                dpi = DrawingVisualUtils.dpiConst;
            }
            double scale = dpi / DrawingVisualUtils.dpiConst; //这个就是图片最后的缩放值
                                                              //支持超大图
            double wpfOutputLimit = 60000;
            if (contentSize.Width > wpfOutputLimit || contentSize.Height > wpfOutputLimit)
            {
                // Beyond 60000 units the longest side is shrunk to 60000 pixels: a 120000x30000
                // visual gets s = 0.5, dpi 48 and a 60000x15000 bitmap.
                var s = wpfOutputLimit / Math.Max(contentSize.Width, contentSize.Height);
                dpi = dpiConst * s;
                scale = dpi / DrawingVisualUtils.dpiConst; //这个就是图片最后的缩放值
            }

            try
            {
                //超大图要切分暂存，最后再组合起来
                DrawingVisual dv = new DrawingVisual();
                using (DrawingContext dc = dv.RenderOpen())
                {
                    int tileSize = 10000;
                    // Integer division counts full tiles, and the loops run up to the count
                    // inclusive to cover the remainder: width 25000 gives tiles at 0, 10000 and
                    // 20000, the last one 5000 wide.
                    var xcount = (int)contentSize.Width / tileSize;
                    var ycount = (int)contentSize.Height / tileSize;
                    System.Windows.Rect tileRect = new System.Windows.Rect();
                    for (int y = 0; y <= ycount; y++)
                    {
                        tileRect.Y = y * tileSize;
                        tileRect.Height = Math.Min(contentSize.Height - tileRect.Y, tileSize);
                        for (int x = 0; x <= xcount; x++)
                        {
                            tileRect.X = x * tileSize;
                            tileRect.Width = Math.Min(contentSize.Width - tileRect.X, tileSize);
                            // Each tile is rendered at the final dpi, so its pixel size already
                            // matches tileRect times scale when DrawImage lays it into its rect.
                            var tile = DrawingVisualUtils.CropDrawVisual(drawingVisual, tileRect, dpi);
                            dc.DrawImage(tile, tileRect);
                        }
                    }
                }
                RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(
                    (int)Math.Round(contentSize.Width * scale),
                    (int)Math.Round(contentSize.Height * scale),
                    dpi, dpi, PixelFormats.Pbgra32);
                renderTargetBitmap.Render(dv);
                return renderTargetBitmap;
            }
            catch (Exception exception)
            {
                Logger.LogException("DrawingVisualToBitmap异常", exception);
            }
            return null;
        }

        /// <summary>
        /// 裁剪drawingvisual指定的矩形区域为图片
        /// </summary>
        /// <param name="drawingVisual"></param>
        /// <param name="src"></param>
        /// <param name="dpi"></param>
        /// <returns></returns>
        public static BitmapSource CropDrawVisual(DrawingVisual drawingVisual, System.Windows.Rect src, double dpi = dpiConst)
        {
            var contentSize = drawingVisual.ContentBounds.Size;

            double dpiScale = dpi / DrawingVisualUtils.dpiConst; //这个就是图片最后的缩放值
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(
                (int)Math.Round(contentSize.Width * dpiScale),
                (int)Math.Round(contentSize.Height * dpiScale),

                dpi,
                dpi,
                PixelFormats.Pbgra32);
            drawingVisual.Clip = new RectangleGeometry(src);
            renderTargetBitmap.Render(drawingVisual);
            // The crop rect converts units to pixels and truncates: src (10000, 0, 5000, 3000) at
            // 192 dpi becomes pixels (20000, 0, 10000, 6000) of the full-size render.
            return new CroppedBitmap(renderTargetBitmap, new System.Windows.Int32Rect(
                (int)(src.X * dpiScale),
                (int)(src.Y * dpiScale),
                (int)(src.Width * dpiScale),
                (int)(src.Height * dpiScale)));
        }

        /// <summary>
        /// 保存DrawingVisual为PNG图片
        /// </summary>
        /// <param name="drawingVisual"></param>
        /// <param name="pngName"></param>
        /// <returns></returns>
        public static bool SaveDrawingVisualPNG(DrawingVisual drawingVisual, string pngName)
        {
            PngBitmapEncoder pngImage = new PngBitmapEncoder();
            var aImage = DrawingVisualToBitmap(drawingVisual);
            pngImage.Frames.Add(BitmapFrame.Create(aImage));
            // FileMode.Create overwrites an existing file; the method has no path that returns
            // false.
            System.IO.FileStream myFs = System.IO.File.Open(pngName, System.IO.FileMode.Create);
            pngImage.Save(myFs);
            myFs.Close();
            return true;
        }

    }
}
