using OverlayPdfViewer.Core;

namespace OverlayPdfViewer.Tests
{
    /// <summary>
    /// sample.pdf (../shared/mkpdf.py): 3 Letter pages, page 1 a red 200×300 pt rectangle at
    /// (60, 100) pt, with the outline Intro (p1) > Method (p2), then Body (p2) > Detail (p3).
    /// </summary>
    public class PdfDocumentManagerTests
    {
        private static PdfDocumentManager Open()
        {
            var mgr = new PdfDocumentManager();
            mgr.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.pdf"));
            return mgr;
        }

        [Fact]
        public void OpeningAPdfRendersEachPageAt300DpiWithItsContentInPlace()
        {
            using var mgr = Open();
            Assert.Equal(3, mgr.PageCount);

            using var page = mgr.RenderPageAtOriginalSize(0);
            Assert.Equal(new Size(2550, 3300), page.Size);
            // The rectangle's centre, (160, 542) pt from the top left, is at (667, 2258) px.
            Assert.Equal(Color.Red.ToArgb(), page.GetPixel(667, 2258).ToArgb());
            Assert.Equal(Color.White.ToArgb(), page.GetPixel(2000, 2258).ToArgb());
        }

        [Fact]
        public void BookmarksAreGroupedByPage()
        {
            using var mgr = Open();

            var byLevel = mgr.GetBookmarksByLevel();
            Assert.Equal(new[] { (0, "Intro") }, byLevel[0]);
            Assert.Equal(new[] { (1, "Method"), (0, "Body") }, byLevel[1]);
            Assert.Equal(new[] { (1, "Detail") }, byLevel[2]);

            // The first title met in depth-first order wins, even over a shallower one.
            var top = mgr.GetTopBookmarks();
            Assert.Equal(new[] { "Intro", "Method", "Detail" }, new[] { top[0], top[1], top[2] });
        }

        [Fact]
        public void ReadsThrowBeforeLoad()
        {
            using var mgr = new PdfDocumentManager();
            Assert.Throws<InvalidOperationException>(() => mgr.RenderPageAtOriginalSize(0));
            Assert.Throws<InvalidOperationException>(() => mgr.GetBookmarksByLevel());
            Assert.Throws<InvalidOperationException>(() => mgr.GetTopBookmarks());
        }
    }
}
