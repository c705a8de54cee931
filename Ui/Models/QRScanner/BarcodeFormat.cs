/*
 * Names barcode formats, one bit each, so a set of them combines into one int: QrCode | Aztec is
 * 2048 + 1 = 2049.
 */
namespace Toolbox.Mobile.Ui.Models.QRScanner
{
    /// <summary>
    /// Barcode formats, one bit each, so that they combine.
    /// </summary>
    [Flags]
    public enum BarcodeFormat
    {
        /// <summary>
        /// No member is 0, so a value of 0 stands for no format at all.
        /// </summary>
        Aztec = 1,
        Codabar = 1 << 1,
        Code39 = 1 << 2,
        Code93 = 1 << 3,
        Code128 = 1 << 4,
        DataMatrix = 1 << 5,
        Ean8 = 1 << 6,
        Ean13 = 1 << 7,
        Itf = 1 << 8,
        MaxiCode = 1 << 9,
        Pdf417 = 1 << 10,
        QrCode = 1 << 11,
        Rss14 = 1 << 12,
        RssExpanded = 1 << 13,
        UpcA = 1 << 14,
        UpcE = 1 << 15,
        UpcEanExtension = 1 << 16,
        Msi = 1 << 17,
        Plessey = 1 << 18,
        Imb = 1 << 19
    }
}
