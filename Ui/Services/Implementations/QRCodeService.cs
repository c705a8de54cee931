using Toolbox.Mobile.Ui.Models.QRScanner;
using Toolbox.Mobile.Ui.Services.Interfaces;
using ZXing;

namespace Toolbox.Mobile.Ui.Services.Implementations
{
    /// <summary>
    /// This class is designed to make using the ZXing vs zebra CameraBarcodeReader and other 
    /// barcode reader packages easier to use with the toolbox - this also acts as an 
    /// isolation layer between whatever you want to call the library that reads 
    /// barcodes of different types into strings
    /// </summary>
    public class QRCodeService : IQRCodeService
    {
        /// <summary>
        /// Process the barcode results from QR code scanner
        /// </summary>
        /// <param name="barcodeResults">List of barcodes found</param>
        /// <returns>A basic result which can then be passed into the state machines </returns>
        public ScanResult? BarcodesToScanResult(List<Result> barcodeResults)
        {
            // A null or empty list returns null rather than throwing.
            if (barcodeResults != null && barcodeResults.Any())
            {
                // Only the first barcode is used, in the order the reader supplied; the rest are
                // ignored.
                var firstBarcode = barcodeResults.First();

                // Only the decoded text is kept.
                return new ScanResult(firstBarcode.Text);
            }

            return default;
        }
    }
}
