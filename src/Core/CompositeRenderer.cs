/*
 * Blends page bitmaps into one 32-bit ARGB bitmap that starts fully transparent. Layers are drawn
 * in list order, so later layers land on top, and each layer's opacity scales its alpha. The
 * caller owns the returned bitmap.
 */
using System.Drawing.Imaging;

namespace OverlayPdfViewer.Core
{
    public static class CompositeRenderer
    {
        /// <summary>
        /// 複数の PageLayer を重ねて1枚の Bitmap に描画
        /// </summary>
        public static Bitmap Render(IList<PageLayer> layers)
        {
            // Only layers that are visible and have opacity above zero are drawn. If none qualify,
            // an ArgumentException is thrown, and MainForm.RefreshComposite catches it.
            var visibleLayers = layers.Where(l => l.Visible && l.Opacity > 0f).ToList();
            if (!visibleLayers.Any())
                throw new ArgumentException("No visible layer");

            // The canvas takes the size of the first drawn layer. Larger layers are cut off at its
            // edges, and smaller ones leave transparent margins.
            Bitmap baseBmp = visibleLayers.First().Bitmap;
            Bitmap result = new Bitmap(baseBmp.Width, baseBmp.Height, PixelFormat.Format32bppArgb);

            using Graphics g = Graphics.FromImage(result);
            g.Clear(Color.Transparent);

            foreach (var layer in visibleLayers)
            {
                // 不透明度を考慮して描画
                using var attr = new ImageAttributes();
                // Matrix33 scales the alpha channel. With Opacity 0.5, a fully opaque pixel is
                // drawn at half alpha over the layers below it.
                ColorMatrix matrix = new()
                {
                    Matrix33 = layer.Opacity
                };
                attr.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

                Bitmap pageBmp = layer.Bitmap;
                g.DrawImage(pageBmp,
                    new Rectangle(0, 0, pageBmp.Width, pageBmp.Height),
                    0, 0, pageBmp.Width, pageBmp.Height,
                    GraphicsUnit.Pixel, attr);
            }

            return result;
        }
    }

}
