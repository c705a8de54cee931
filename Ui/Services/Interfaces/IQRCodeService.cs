using Toolbox.Mobile.Ui.Models.QRScanner;
using ZXing;

namespace Toolbox.Mobile.Ui.Services.Interfaces
{
    /// <summary>
    /// Turns the barcodes a reader found into a scan result.
    /// </summary>
    public interface IQRCodeService
    {
        ScanResult? BarcodesToScanResult(List<Result> barcodeResults);
    }
}
