// Stand-in for the Windows PDF renderer (Windows.Data.Pdf) that PdfService uses: it hands the
// page count and the rendering of each page as a JPEG to PDFtoImage (PDFium with SkiaSharp).
using System.Runtime.InteropServices;
using PDFtoImage;
using PDFtoImage.Exceptions;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf
{
    public class PdfDocument
    {
        private readonly byte[] _contents;

        private PdfDocument(byte[] contents, uint pageCount)
        {
            _contents = contents;
            PageCount = pageCount;
        }

        public uint PageCount { get; }

        /// <summary>
        /// Content that is not a PDF fails with E_FAIL (0x80004005), as on Windows.
        /// </summary>
        public static Task<PdfDocument> LoadFromStreamAsync(IRandomAccessStream inputStream)
        {
            var contents = new MemoryStream();
            inputStream.Content.CopyTo(contents);
            try
            {
                var bytes = contents.ToArray();
                return Task.FromResult(new PdfDocument(bytes, (uint)Conversion.GetPageCount(bytes)));
            }
            catch (PdfException e)
            {
                throw new COMException(e.Message, unchecked((int)0x80004005));
            }
        }

        public PdfPage GetPage(uint pageIndex) => new(_contents, (int)pageIndex);
    }

    /// <summary>
    /// Closable, as on Windows; the stand-in holds no native page to release.
    /// </summary>
    public class PdfPage : IDisposable
    {
        private readonly byte[] _contents;
        private readonly int _index;

        internal PdfPage(byte[] contents, int index)
        {
            _contents = contents;
            _index = index;
        }

        public Task RenderToStreamAsync(IRandomAccessStream outputStream)
        {
            Conversion.SaveJpeg(outputStream.Content, _contents, _index);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }
    }
}
