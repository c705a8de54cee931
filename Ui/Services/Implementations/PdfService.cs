using Microsoft.Maui.Controls;
using System.Collections.ObjectModel;
using Toolbox.Mobile.Core.Log.Loggers;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Ui.Services.Interfaces;
using Windows.Storage.Streams;

namespace Toolbox.Mobile.Ui.Services.Implementations
{
    /// <summary>
    /// Service class to handle loading and displaying of PDF contents
    /// as a collection of page images
    /// </summary>
    public class PdfService : IPdfService
    {
        /// <summary>
        /// Used both to read PDF files and to save every rendered page image.
        /// </summary>
        private IStorageService _storageService;

        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="storageService"></param>
        public PdfService(IStorageService storageService)
        {
            _storageService = storageService;
        }

        /// <summary>
        /// Page images that have been created from PDF contents in memory (byte[])
        /// </summary>
        /// <remarks>
        /// Although this is a byte array, as it is in memory, it is probably the result of a
        /// decrypted resource. 
        /// </remarks>
        /// <param name="contents">PDF contents in a byte array</param>
        /// <returns>Collection of page images, or null if none could be created</returns>
        public async Task<ObservableCollection<ImageSource>?> PdfAsWebViewSource(byte[] contents)
        {
            // The null-conditional keeps this log line from throwing on a null array. The
            // MemoryStream constructor then throws inside the try block, so a null array returns
            // null.
            Logger.Info($"Attempting to open and read byte[] pdf {contents?.Length} length");
            return await LoadImagesFromStream(contents);
        }

        /// <summary>
        /// Page images that have been created from PDF contents in a file path
        /// </summary>
        /// <param name="filePath">PDF contents in a file</param>
        /// <returns>Collection of page images, or null if none could be created</returns>
        public async Task<ObservableCollection<ImageSource>?> PdfAsWebViewSource(string filePath)
        {
            Logger.Info($"Attempting to open and read pdf file {filePath}");

            byte[] fileData = _storageService.GetFileAsBytes(filePath);

            return await LoadImagesFromStream(fileData);
        }

        /// <summary>
        /// Page images that have been created from PDF contents bundled with the app package
        /// </summary>
        /// <param name="filePath">PDF contents in a file</param>
        /// <returns>Collection of page images, or null if none could be created</returns>
        public async Task<ObservableCollection<ImageSource>?> BundledPdfAsWebViewSource(string filePath)
        {
            Logger.Info($"Attempting to open and read bundled pdf file {filePath}");

            // The package stream is disposed when this method ends, after its bytes have been
            // copied out.
            await using Stream stream = await FileSystem.OpenAppPackageFileAsync(filePath);
            var data = _storageService.GetBytes(stream);

            // Goes through the byte[] overload, so a bundled file is logged twice: once by path,
            // once by length.
            return await PdfAsWebViewSource(data);
        }

        /// <summary>
        /// Takes a file argument and gets a path that we can 
        /// then open in the PDF reader on the platform.
        /// </summary>
        /// <param name="fullPath">Path to read</param>
        /// <returns>Full internal path</returns>
        private string GetOpenablePathToPdf(string fullPath)
        {
            return fullPath;
        }

        /// <summary>
        /// Load a PDF stream and render each page as an image.
        /// </summary>
        private async Task<ObservableCollection<ImageSource>?> LoadImagesFromStream(byte[] pdfBytes)
        {
            Windows.Data.Pdf.PdfDocument? pdfdocument = default;
            List<ImageSource> pdfImages = new();

            try
            {
                // The using declaration keeps this stream open to the end of the try block, so it
                // covers page rendering as well as the load.
                using var pdfStream = new MemoryStream(pdfBytes);

                // Create Windows PdfDocument from memory stream
                pdfdocument = await Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(pdfStream.AsRandomAccessStream());

                if (pdfdocument != default)
                {
                    // GetPage takes a uint index. A document with no pages leaves the list empty,
                    // so the method returns null.
                    for (uint pageIndex = 0; pageIndex < pdfdocument.PageCount; pageIndex++)
                    {
                        using var pdfPage = pdfdocument.GetPage(pageIndex);

                        using (InMemoryRandomAccessStream secondStream = new InMemoryRandomAccessStream())
                        {
                            await pdfPage.RenderToStreamAsync(secondStream);

                            // Display converted image, read from its start: rendering left the
                            // stream at its end.
                            var imageStream = secondStream.AsStream();
                            imageStream.Position = 0;

                            using (var memoryStream = new MemoryStream())
                            {
                                imageStream.CopyTo(memoryStream);

                                // A random name for each page means repeated calls never overwrite
                                // earlier images. This method never deletes these files, so they
                                // stay in storage.
                                var fileName = Path.GetRandomFileName() + ".jpg";

                                _storageService.Save(fileName, memoryStream);

                                // ImageSource.FromFile needs a full path, so the saved name is
                                // resolved through storage.
                                var imagePath = _storageService.GetFilePath(fileName);

                                pdfImages.Add(ImageSource.FromFile(imagePath));

                                Logger.Info($"Adding image {pageIndex} to Pdf Images with filename {fileName}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This HRESULT is logged as an invalid PDF, and any other exception logs its own
                // message. In both cases the exception is swallowed. Pages rendered before the
                // failure are still returned.
                if (ex.HResult == unchecked((int)0x80004005))
                {
                    Logger.Error("Document is not a valid PDF.");
                }
                else
                {
                    Logger.Error(ex.Message);
                }
            }

            // Callers get null, never an empty collection.
            return pdfImages.Any() ? new ObservableCollection<ImageSource>(pdfImages) : null;
        }
    }
}
