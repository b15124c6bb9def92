// Stand-in for the PdfiumViewer library, which no registry here serves. It holds only the members
// that OverlayPdfViewer.Core calls and does the work through the native PDFium of the NuGet package
// bblanchon.PDFium.Linux (mapped for Mono in PdfiumViewer.dll.config).
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace PdfiumViewer
{
    [Flags]
    public enum PdfRenderFlags
    {
        /// <summary>
        /// Only the annotations flag is declared here, while PdfiumViewer's enum also has others
        /// such as Grayscale and Transparent.
        /// </summary>
        Annotations = 0x01 // FPDF_ANNOT
    }

    public class PdfBookmark
    {
        public string Title { get; set; } = "";
        public int PageIndex { get; set; }
        public IList<PdfBookmark> Children { get; set; } = new List<PdfBookmark>();
    }

    public class PdfDocument : IDisposable
    {
        private IntPtr _doc;

        public int PageCount => PageSizes.Count;
        /// <summary>Page sizes in points (1/72 inch).</summary>
        public IList<SizeF> PageSizes { get; } = new List<SizeF>();
        public IList<PdfBookmark> Bookmarks { get; }

        static PdfDocument() => FPDF_InitLibrary();

        private PdfDocument(IntPtr doc)
        {
            _doc = doc;
            int pageCount = FPDF_GetPageCount(doc);
            for (int i = 0; i < pageCount; i++)
            {
                FPDF_GetPageSizeByIndex(doc, i, out double width, out double height);
                PageSizes.Add(new SizeF((float)width, (float)height));
            }
            Bookmarks = ReadBookmarks(IntPtr.Zero);
        }

        public static PdfDocument Load(string path)
        {
            IntPtr doc = FPDF_LoadDocument(path, null);
            if (doc == IntPtr.Zero)
                throw new IOException($"PDFium cannot open {path} (error {FPDF_GetLastError()})");
            return new PdfDocument(doc);
        }

        /// <summary>
        /// Draws the page over white into a width×height bitmap that carries the given resolution.
        /// </summary>
        public Image Render(int page, int width, int height, float dpiX, float dpiY, PdfRenderFlags flags)
        {
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            bitmap.SetResolution(dpiX, dpiY);
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, bitmap.PixelFormat);
            IntPtr native = FPDFBitmap_CreateEx(width, height, 4 /* BGRA */, data.Scan0, data.Stride);
            IntPtr pdfPage = FPDF_LoadPage(_doc, page);
            try
            {
                // The page is always drawn over white here, because the stub has no Transparent
                // flag, which in PdfiumViewer skips this fill.
                FPDFBitmap_FillRect(native, 0, 0, width, height, 0xFFFFFFFF);
                FPDF_RenderPageBitmap(native, pdfPage, 0, 0, width, height, 0, (int)flags);
            }
            finally
            {
                FPDF_ClosePage(pdfPage);
                FPDFBitmap_Destroy(native);
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }

        private IList<PdfBookmark> ReadBookmarks(IntPtr parent)
        {
            var result = new List<PdfBookmark>();
            for (IntPtr bm = FPDFBookmark_GetFirstChild(_doc, parent); bm != IntPtr.Zero; bm = FPDFBookmark_GetNextSibling(_doc, bm))
            {
                // The title is UTF-16LE with a terminating NUL; a first call with no buffer gives its length.
                var title = new byte[FPDFBookmark_GetTitle(bm, null, 0)];
                FPDFBookmark_GetTitle(bm, title, (ulong)title.Length);
                IntPtr dest = FPDFBookmark_GetDest(_doc, bm);
                var bookmark = new PdfBookmark
                {
                    Title = Encoding.Unicode.GetString(title).TrimEnd('\0'),
                    PageIndex = dest == IntPtr.Zero ? -1 : FPDFDest_GetDestPageIndex(_doc, dest),
                    Children = ReadBookmarks(bm)
                };
                result.Add(bookmark);
            }
            return result;
        }

        public void Dispose()
        {
            if (_doc == IntPtr.Zero) return;
            FPDF_CloseDocument(_doc);
            _doc = IntPtr.Zero;
        }

        private const string Lib = "pdfium";
        [DllImport(Lib)] private static extern void FPDF_InitLibrary();
        [DllImport(Lib)] private static extern IntPtr FPDF_LoadDocument([MarshalAs(UnmanagedType.LPUTF8Str)] string path, string? password);
        [DllImport(Lib)] private static extern ulong FPDF_GetLastError();
        [DllImport(Lib)] private static extern int FPDF_GetPageCount(IntPtr doc);
        [DllImport(Lib)] private static extern int FPDF_GetPageSizeByIndex(IntPtr doc, int index, out double width, out double height);
        [DllImport(Lib)] private static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
        [DllImport(Lib)] private static extern void FPDF_ClosePage(IntPtr page);
        [DllImport(Lib)] private static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);
        [DllImport(Lib)] private static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, ulong argb);
        [DllImport(Lib)] private static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
        [DllImport(Lib)] private static extern void FPDFBitmap_Destroy(IntPtr bitmap);
        [DllImport(Lib)] private static extern IntPtr FPDFBookmark_GetFirstChild(IntPtr doc, IntPtr bookmark);
        [DllImport(Lib)] private static extern IntPtr FPDFBookmark_GetNextSibling(IntPtr doc, IntPtr bookmark);
        [DllImport(Lib)] private static extern ulong FPDFBookmark_GetTitle(IntPtr bookmark, byte[]? buffer, ulong length);
        [DllImport(Lib)] private static extern IntPtr FPDFBookmark_GetDest(IntPtr doc, IntPtr bookmark);
        [DllImport(Lib)] private static extern int FPDFDest_GetDestPageIndex(IntPtr doc, IntPtr dest);
        [DllImport(Lib)] private static extern void FPDF_CloseDocument(IntPtr doc);
    }
}
