namespace Toolbox.Mobile.Ui.Models.QRScanner
{
    /// <summary>
    /// The kinds of metadata a reader finds beside a barcode's value.
    /// </summary>
    public enum MetadataType
    {
    }
}
