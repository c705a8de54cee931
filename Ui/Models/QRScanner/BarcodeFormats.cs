/*
 * Named BarcodeFormat combinations: a one-dimensional group, a two-dimensional group, and All,
 * which lists exactly the union of the two (20 formats). Each property is an expression body, so
 * it is recomputed on every read.
 */
namespace Toolbox.Mobile.Ui.Models.QRScanner
{
    /// <summary>
    /// Groups are OR-ed together, which needs each BarcodeFormat value to be a separate bit.
    /// </summary>
    public static class BarcodeFormats
    {
        /// <summary>
        /// Eleven linear formats, including the EAN and UPC family and both RSS variants.
        /// </summary>
        public static BarcodeFormat OneDimensional =>
            BarcodeFormat.Codabar |
            BarcodeFormat.Code39 |
            BarcodeFormat.Code93 |
            BarcodeFormat.Code128 |
            BarcodeFormat.Ean8 |
            BarcodeFormat.Ean13 |
            BarcodeFormat.Itf |
            BarcodeFormat.Rss14 |
            BarcodeFormat.RssExpanded |
            BarcodeFormat.UpcA |
            BarcodeFormat.UpcE;

        /// <summary>
        /// Nine formats; besides the matrix and stacked codes, this group also takes in
        /// UpcEanExtension, Msi, Plessey and Imb.
        /// </summary>
        public static BarcodeFormat TwoDimensional =>
            BarcodeFormat.Aztec |
            BarcodeFormat.DataMatrix |
            BarcodeFormat.MaxiCode |
            BarcodeFormat.Pdf417 |
            BarcodeFormat.QrCode |
            BarcodeFormat.UpcEanExtension |
            BarcodeFormat.Msi |
            BarcodeFormat.Plessey |
            BarcodeFormat.Imb;

        /// <summary>
        /// Written out in full rather than as OneDimensional | TwoDimensional, so a format added to
        /// one group must also be added here to keep All equal to their union.
        /// </summary>
        public static BarcodeFormat All =>
            BarcodeFormat.Aztec |
            BarcodeFormat.Codabar |
            BarcodeFormat.Code39 |
            BarcodeFormat.Code93 |
            BarcodeFormat.Code128 |
            BarcodeFormat.DataMatrix |
            BarcodeFormat.Ean8 |
            BarcodeFormat.Ean13 |
            BarcodeFormat.Itf |
            BarcodeFormat.MaxiCode |
            BarcodeFormat.Pdf417 |
            BarcodeFormat.QrCode |
            BarcodeFormat.Rss14 |
            BarcodeFormat.RssExpanded |
            BarcodeFormat.UpcA |
            BarcodeFormat.UpcE |
            BarcodeFormat.UpcEanExtension |
            BarcodeFormat.Msi |
            BarcodeFormat.Plessey |
            BarcodeFormat.Imb;
    }
}
