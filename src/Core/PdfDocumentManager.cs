/*
 * Keeps at most one PDF open through PdfiumViewer and exposes its page count, page rendering at
 * 300 dpi, and bookmark maps keyed by zero-based page index. Call Load before the render and
 * bookmark methods, which throw InvalidOperationException otherwise. Load disposes the previous
 * document first.
 */
using PdfiumViewer;

namespace OverlayPdfViewer.Core
{
    public class PdfDocumentManager : IDisposable
    {
        private PdfDocument? _doc;

        public int PageCount => _doc?.PageCount ?? 0;

        /// <summary>
        /// PDF を読み込む
        /// </summary>
        public void Load(string path)
        {
            Dispose();
            _doc = PdfDocument.Load(path);
        }

        /// <summary>
        /// 指定ページを原寸で描画（300dpi前提）
        /// </summary>
        public Bitmap RenderPageAtOriginalSize(int index)
        {
            if (_doc == null)
                throw new InvalidOperationException("PDF not loaded");

            var pageSize = _doc.PageSizes[index]; // points (72dpi)
            int dpi = 300;
            // Page sizes are in points, at 72 per inch. A width of 595 points gives 595 / 72 * 300
            // ≈ 2479.2, which truncates to 2479 pixels.
            int width = (int)(pageSize.Width / 72f * dpi);
            int height = (int)(pageSize.Height / 72f * dpi);

            return (Bitmap)_doc.Render(index, width, height, dpi, dpi, PdfRenderFlags.Annotations);
        }

        /// <summary>
        /// 最上位階層のブックマーク情報を取得
        /// ページ番号とブックマーク名の対応
        /// </summary>
        public IReadOnlyDictionary<int, string> GetTopBookmarks()
        {
            if (_doc == null)
                throw new InvalidOperationException("PDF not loaded");

            var result = new Dictionary<int, string>();

            void ExtractBookmark(PdfBookmark bookmark, int level)
            {
                // The walk is depth-first in bookmark order and the first title found for a page
                // wins. A parent's title therefore beats the titles of its children that point at
                // the same page.
                if (!result.ContainsKey(bookmark.PageIndex))
                {
                    result[bookmark.PageIndex] = bookmark.Title;
                }

                foreach (var child in bookmark.Children)
                {
                    ExtractBookmark(child, level + 1);
                }
            }

            foreach (var bm in _doc.Bookmarks)
            {
                ExtractBookmark(bm, 0);
            }

            return result;
        }


        public Dictionary<int, List<(int level, string text)>> GetBookmarksByLevel()
        {
            if (_doc == null)
                throw new InvalidOperationException("PDF not loaded");

            var result = new Dictionary<int, List<(int level, string text)>>();

            void ExtractBookmark(PdfBookmark bm, int level)
            {
                // A page's list is created together with its first title, so every list in the
                // result has at least one entry.
                if (!result.ContainsKey(bm.PageIndex))
                    result[bm.PageIndex] = new List<(int, string)>();

                // Every bookmark is kept, so one page can collect several titles. Level is 0 for
                // top-level bookmarks and grows by one per nesting step.
                result[bm.PageIndex].Add((level, bm.Title));

                foreach (var child in bm.Children)
                    ExtractBookmark(child, level + 1);
            }

            foreach (var bm in _doc.Bookmarks)
                ExtractBookmark(bm, 0);

            return result;
        }

        public void Dispose()
        {
            _doc?.Dispose();
        }
    }
}
