/*
 * Wraps one PDF page as a composite layer: its zero-based page number, its rendered bitmap, and
 * its visibility and opacity.
 */
namespace OverlayPdfViewer.Core
{
    public class PageLayer
    {
        private float _opacity = 0.5f;

        public int PageIndex { get; }
        public Bitmap Bitmap { get; }
        public float Opacity
        {
            get => _opacity;
            // The value is clamped to 0..1, so 1.4 is stored as 1 and -0.2 as 0.
            set => _opacity = Math.Min(Math.Max(value, 0f), 1f);
        }
        public bool Visible { get; set; } = true;

        public PageLayer(int pageIndex, Bitmap bitmap)
        {
            PageIndex = pageIndex;
            Bitmap = bitmap;
        }

        /// <summary>
        /// PageIndex is zero-based, so index 0 is shown as "Page 1".
        /// </summary>
        public override string ToString() => $"Page {PageIndex + 1}";
    }
}
